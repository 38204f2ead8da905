namespace zalvimex.eid.reader
{
    public class AppSettings
    {
        //api url of zalvimex care notification where the notification are managed
        public string ZalvimexCareNotificationApi { get; set; }
        /// <summary>
        /// Base address for the token endpoint and for issuer matching. It needs a trailing slash,
        /// because "connect/token" is appended to it directly.
        /// </summary>
        public string ZalvimexCareApi { get; set; }
        public string ZalvimexDigitalApi { get; set; }
        //web url of zalvimex care this is used to connect to the zalvimex web app
        public string ZalvimexWebUrl { get; set; }   
        public string ZalvimexPatientHubURL { get; set; }
        //location of the update this is the file store of velopack update
        public string ZalvimexApplicationUpdateLocation { get; set; }
        //frequency of update check in seconds
        public int ZalvimexUpdateFrequencyCheckSeconds { get; set; }  
        public string ApplicationId { get; set; }
    }
}
