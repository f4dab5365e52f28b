// Stand-in for MahApps.Metro.IconPacks' PackIconMaterialKind: the package is not served.
// Only the kinds the repository names: in XAML (Kind="..."), in C# (PackIconMaterialKind.X) and the
// names 002's MessengerCatalog looks up with Enum.TryParse. None is the zero value, the kind of
// default(PackIconMaterialKind), which MessengerCatalog returns when no name matches.
namespace MahApps.Metro.IconPacks
{
    public enum PackIconMaterialKind
    {
        None = 0,
        AlertCircleOutline,
        CheckCircleOutline,
        Close,
        CloudDownloadOutline,
        Download,
        Facebook,
        FacebookMessenger,
        GoogleChrome,
        MessageLockOutline,
        MessageOutline,
        Microphone,
        MicrophoneOff,
        MicrosoftEdge,
        MicrosoftTeams,
        Pause,
        Phone,
        PhoneClassic,
        Record,
        RecordRec,
        Send,
        Signal,
        Skype,
        SkypeBusiness,
        Slack,
        Stop,
        Telegram,
        Video,
        Webcam,
        Wechat,
        Whatsapp,
    }
}
