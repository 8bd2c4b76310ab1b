/*
 * Loads configuration when constructed. process() then takes each "clientHash" key in the
 * "Partscheck" domain, builds a PCUser from its value, keeps the users that report themselves
 * valid, and runs each kept user's own process() in turn.
 */
using System.Collections.Generic;
using EVVOVANTools;

namespace PCGeneric
{
    /// <summary>
    /// PCGeneric Processor....
    /// 1. Reads PC config from PC API
    ///    + Find Import Package
    ///    + Get Paths
    ///    + Other settings
    /// 
    /// 2. Polls database and package
    ///    + import images
    ///    
    /// 3. Generates and Sends Import Data
    /// </summary>
    class PCGenericProcessor
    {
        public const string appVersion = "2.75";

        /// <summary>
        /// The list is never cleared, so a second call to process() adds the users again and
        /// processes them again.
        /// </summary>
        protected List<PCUser> users = new List<PCUser>();

        public PCGenericProcessor()
        {
            // Config is read here, before process() looks up its domain keys.
            Config.read();
        }

        public void process()
        {
            Debug.writeLine("Starting Partscheck Generic Processor", ErrorLevel.DEBUG);

            Dictionary<string,string> hashs = Config.getDomainKeysStartingWith("Partscheck", "clientHash");

            Debug.writeLine("Found '" + hashs.Keys.Count.ToString() + "' user hashes for processing", ErrorLevel.DEBUG);

            foreach (string key in hashs.Keys)
            {
                PCUser user = new PCUser(hashs[key]);

                // Users that fail validation are dropped and never processed.
                if (!user.isValid())
                    continue;

                this.users.Add(user);
            }

            Debug.writeLine("Found '" + this.users.Count.ToString() + "' valid users for processing.", ErrorLevel.DEBUG);

            // Every hash is validated before any user is processed.
            foreach(PCUser user in this.users)
            {
                user.process();
            }

            Debug.writeLine("Ending Partscheck Generic Processor", ErrorLevel.DEBUG);
        }
    }
}
