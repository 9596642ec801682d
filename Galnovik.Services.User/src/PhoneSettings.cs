/*
 * Keeps app preferences in preferences.json and mirrors the last chosen device type into the
 * static ApiClientBase.DeviceType. The constructor loads the file, or creates and saves defaults
 * if it is missing or unreadable. Each setter writes the whole file again. Both load and save take
 * settingsLock, and because C# locks are re-entrant, the SaveOptions call made during loading does
 * not deadlock on the same thread.
 */
namespace Galnovik.Services.User
{
    using Serilog;
    using System;
    using System.IO;
    using Api.Models.Workouts;
    using Api.Client;
    using Newtonsoft.Json;

    public class PhoneSettings
    {
        private SharedSettingsFile settingsFile;
        private readonly string sharedOptionsFilePath = "preferences.json";
        private object settingsLock = new object();

        public PhoneSettings()
        {
            LoadOptions();
        }

        /// <summary>
        /// Setting this also changes the device type used by ApiClientBase, then persists the
        /// change.
        /// </summary>
        public DeviceType LastWorld { get { return settingsFile.LastWorld; } set { settingsFile.LastWorld = value; ApiClientBase.DeviceType = value; SaveOptions(); } }
        public bool EnableGo
        {
            get { return settingsFile.EnableGo; }
            // Only true is stored. Assigning false is ignored, so once enabled the saved value
            // stays true.
            set
            {
                if (value)
                {
                    settingsFile.EnableGo = value;
                    SaveOptions();
                }
            }
        }

        /// <summary>
        /// Write failures are only logged. The in-memory settings keep the new value even if the
        /// file was not updated.
        /// </summary>
        private void SaveOptions()
        {
            lock (settingsLock)
            {
                try
                {
                    var json = JsonConvert.SerializeObject(settingsFile);
                    using (var sw = new StreamWriter(Files.GetFullPath(sharedOptionsFilePath)))
                    {
                        sw.Write(json);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                }
            }
        }
        
        private void LoadOptions()
        {
            lock (settingsLock)
            {
                try
                {
                    if (Files.Exists(sharedOptionsFilePath))
                    {
                        using (var sr = new StreamReader(Files.GetFullPath(sharedOptionsFilePath)))
                        {
                            var json = sr.ReadToEnd();
                            settingsFile = JsonConvert.DeserializeObject<SharedSettingsFile>(json);

                            // A stored None is replaced through the LastWorld setter, which also
                            // updates ApiClientBase and saves the file.
                            if(settingsFile.LastWorld == DeviceType.None)
                            {
                                this.LastWorld = DeviceType.NorseStriker;
                            } else
                            {
                                ApiClientBase.DeviceType = settingsFile.LastWorld;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                }

                // This covers a missing file and a failed read. If the JSON deserializes to null,
                // reading LastWorld throws, the catch logs it, and this block then writes
                // defaults.
                if (settingsFile == null)
                {
                    settingsFile = new SharedSettingsFile
                    {
                        LastWorld = DeviceType.NorseStriker
                    };
                    ApiClientBase.DeviceType = settingsFile.LastWorld;
                    SaveOptions();
                }
            }
        }
    }
}
