namespace RENRITIA.Library.Domain
{
    /// <summary>
    /// A pair of results, such as a success flag and its message.
    /// </summary>
    public class ResultSet<T1, T2>
    {
        public ResultSet(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; set; }

        public T2 Item2 { get; set; }
    }

    /// <summary>
    /// An error passed on to a script in a message's Arguments, read back as DispatchMessageArguments.ErrorMessage.
    /// </summary>
    public class ErrorResult<T>
    {
        public ErrorResult(T errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public T ErrorMessage { get; set; }
    }
}
