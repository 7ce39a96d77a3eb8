/*
 * Parses a connection string into stored username and password values and keeps a multicast
 * progress callback that Test invokes once with (100, 100). KeepAlive is not read and Disconnect
 * does nothing.
 */
using System;
using System.Collections.Generic;

namespace EWSCOMServer
{
    class UnusedClass
    {
        #region definitions
        public delegate void ProgressChangeHandler(int CurrentRecord, int TotalRecords);
        /// <summary>
        /// Holds every registered handler as one multicast delegate, and is null when none are
        /// registered.
        /// </summary>
        private ProgressChangeHandler progressCallback;
        private string username = "";
        private string password = "";
        #endregion

        #region CommonActions
        /// <summary>
        /// ConnectionString is comma-separated key=value pairs with case-sensitive keys. A pair
        /// without '=' or a repeated key throws. Only the first '=' splits, so a value may hold '='.
        /// </summary>
        public void Connect(string ConnectionString, bool KeepAlive)
        {
            Dictionary<string, string> args = new Dictionary<string, string>();
            foreach (string entry in ConnectionString.Split(','))
            {
                string[] pair = entry.Split(new char[] { '=' }, 2);
                args.Add(pair[0], pair[1]);
            }

            // Other keys are parsed but ignored, and a key left out keeps its earlier value, so a
            // second Connect without "password" keeps the first password.
            if (args.ContainsKey("username"))
            {
                username = args["username"];
            }

            if (args.ContainsKey("password"))
            {
                password = args["password"];
            }
        }

        public void Disconnect()
        {
        }

        public void Test(string TestArguments)
        {
            // Reports a finished run as 100 of 100 to each registered handler.
            if (progressCallback != null)
            {
                progressCallback(100, 100);
            }
        }
        #endregion

        #region eventraiser

        public void RegisterProgressEvent(ProgressChangeHandler callback)
        {
            if (callback != null)
            {
                // Registering the same callback twice makes it fire twice, and each unregister
                // call removes one copy.
                progressCallback += callback;
            }
        }


        public void UnRegisterProgressEvent(ProgressChangeHandler callback)
        {
            if (callback != null)
            {
                progressCallback -= callback;
            }
        }
        #endregion




    }
}
