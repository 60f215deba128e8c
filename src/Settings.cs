/*
 * Static access point for the agent's settings. LocalSetting reads and writes through
 * ConfigFileHelper, and SaveProxy copies the proxy fields onto it and saves them. The other
 * members expose link state, the agent configuration, the entry assembly's version and a fixed
 * company name used during negotiation.
 */
using PELDERIX.PrintAgent3.Common;
using PELDERIX.PrintAgent3.Models;
using System;

using PrintServerSharedModels;
using System.Reflection;
using System.Runtime.Remoting;

namespace PELDERIX.ServerConnection
{
    public static class Settings
    {
        public static LocalSettings LocalSetting { get { return ConfigFileHelper.LocalSetting; } set { ConfigFileHelper.LocalSetting = value; } }

        public static bool IsLinked { get; internal set; }

        public static PrintAgentV3 PrintAgent { get; internal set; }

        public static string Version
        {
            get
            {
                // Version of the entry assembly, sent to the server in the X-SS-Version header.
                Version version = Assembly.GetEntryAssembly().GetName().Version;
                return version.ToString();
            }
        }
        internal static void CreateAndInitConfig()
        {
            ConfigFileHelper.CreateAndInitConfig();
        }

        public static void SaveConfig()
        {
            ConfigFileHelper.SaveConfig();
        }

        /// <summary>
        /// All seven proxy fields are written before a single save, so the config gets them
        /// together; LocalSetting must not be null.
        /// </summary>
        internal static void SaveProxy(bool useProxy, string proxy, string port, bool useAuthentication, string username, string password, string domain)
        {
            LocalSetting.HasProxy = useProxy;
            LocalSetting.ProxyServer = proxy;
            LocalSetting.ProxyPort = port;
            LocalSetting.ProxyUseAuthentication = useAuthentication;
            LocalSetting.ProxyUsername = username;
            LocalSetting.ProxyDomain = domain;
            LocalSetting.ProxyPassword = password;

            SaveConfig();
        }

        /// <summary>
        /// Fixed value sent as the c query parameter when negotiating the backend hosts.
        /// </summary>
        public static string Company { get { return "pelderix";  } }

    }
}
