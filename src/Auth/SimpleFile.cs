/*
 * Validates logins against user records read from userlist.json in the application base directory.
 * Either public method loads the list on first use and keeps it in UserList, which callers may
 * also set directly. A null or empty list triggers a reload on every call.
 */
using BitFactory.Logging;
using RENRITIA.Library.Domain.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace RENRITIA.Library.Auth
{
    public class SimpleFile : IAuthorize
    {
        private const string LogCategory = "SimpleFile";
        public List<AuthRecord> UserList { get; set; }
        public AuthRecord GetUser(string username)
        {
            try
            {
                if (UserList == null || UserList.Count == 0)
                {
                    GetUserList();
                }
                // No match gives null, and the catch also returns null when two records share the
                // username, since SingleOrDefault throws then.
                return UserList.Where(a => a.Username == username).SingleOrDefault();
            }
            catch
            {
                return null;
            }
        }
        public bool ValidateUser(string username, string password)
        {
            try
            {
                if (UserList == null || UserList.Count == 0)
                {
                    GetUserList();
                }
                // Username and password must both match exactly, compared case-sensitively.
                return UserList.Where(a => (a.Username == username && a.Password == password)).Count() > 0;
            }
            catch (Exception err)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, err);
            }
            return false;
        }
        private void GetUserList()
        {
            UserList = new List<AuthRecord>();
            String fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "userlist.json");
            // A missing file leaves an empty list, so every later call checks the disk again.
            if (File.Exists(fileName) == true)
            {
                String fileData = File.ReadAllText(fileName);
                UserList = JsonConvert.DeserializeObject<List<AuthRecord>>(fileData);
            }
        }

        public class AuthRecord
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public string Permissions { get; set; }
        }
    }

}
