// Stands in for Meziantou.Framework.Win32.CredentialManager (no net48 version served, and the OS
// credential store is not here): keeps each application's user name and secret in a JSON file,
// ApplicationData/CredentialManager/credentials.json (under Mono: $HOME/.config/...).
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Meziantou.Framework.Win32
{
    public enum CredentialPersistence
    {
        LocalMachine
    }

    public sealed class Credential
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public static class CredentialManager
    {
        static readonly string StoreFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CredentialManager", "credentials.json");

        static JObject Load() => File.Exists(StoreFile) ? JObject.Parse(File.ReadAllText(StoreFile)) : new JObject();

        static void Save(JObject store)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
            File.WriteAllText(StoreFile, store.ToString());
        }

        public static void WriteCredential(string applicationName, string userName, string secret, CredentialPersistence persistence)
        {
            JObject store = Load();
            store[applicationName] = JObject.FromObject(new Credential { UserName = userName, Password = secret });
            Save(store);
        }

        /// <summary>Null when no credential is stored under that name.</summary>
        public static Credential ReadCredential(string applicationName)
        {
            return Load()[applicationName]?.ToObject<Credential>();
        }

        public static void DeleteCredential(string applicationName)
        {
            JObject store = Load();
            if (!store.Remove(applicationName))
            {
                throw new InvalidOperationException("No credential is stored for '" + applicationName + "'");
            }
            Save(store);
        }
    }
}
