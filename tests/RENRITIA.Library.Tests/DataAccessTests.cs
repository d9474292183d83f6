using System;
using System.Linq;
using RENRITIA.Library.DataAccess.Adapter;
using RENRITIA.Library.Domain;
using Xunit;

namespace RENRITIA.Library.Tests
{
    public class DataAccessTests
    {
        public DataAccessTests()
        {
            TestDatabase.Create();
        }

        [Fact]
        public void MessagesAreSavedClaimedAndRead()
        {
            new BaseContext().CreateDispatchMessage(" Order ", "data");
            var claimed = DispatchMessageAdapter.GetNewMessages();
            Assert.Equal("Processing", claimed.Single().Status);
            Assert.Equal("Processing", DispatchMessageAdapter.Get(claimed[0].Id).Status);
            Assert.Empty(DispatchMessageAdapter.GetNewMessages());
        }
    }
}
