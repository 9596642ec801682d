/*
 * Holds the app configuration as plain serializable string fields, nested under the single config
 * member of a wrapper class; neither class has any logic.
 */
using System;

namespace Galnovik.Api.Models
{
    [Serializable]
    public class AppConfig
    {
        public string appVersionAndroid;
        public string appVersionIos;
        public string firmwareVersion;
        public string goFirmwareVersion;
        public string newsImageUrl;
        public string newsBlurb;
    }

    [Serializable]
    public class AppConfigWrapper
    {
        public AppConfig config;
    }

}
