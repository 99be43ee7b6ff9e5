// Stands in for Android.Media as notification channels name it: the default notification sound's URI and the audio
// attributes of a channel's sound (kept, never played).
namespace Android.Media
{
    public enum RingtoneType
    {
        Ringtone = 1,
        Notification = 2,
    }

    public enum AudioContentType
    {
        Sonification = 4,
    }

    public enum AudioUsageKind
    {
        NotificationRingtone = 6,
    }

    public static class RingtoneManager
    {
        public static Android.Net.Uri GetDefaultUri(RingtoneType type)
            => Android.Net.Uri.Parse("content://settings/system/" + (type == RingtoneType.Notification ? "notification_sound" : "ringtone"));
    }

    public class AudioAttributes : Java.Lang.Object
    {
        AudioAttributes() { }
        public AudioContentType ContentType { get; private set; }
        public AudioUsageKind Usage { get; private set; }

        public class Builder : Java.Lang.Object
        {
            readonly AudioAttributes attributes = new AudioAttributes();
            public Builder SetContentType(AudioContentType contentType) { attributes.ContentType = contentType; return this; }
            public Builder SetUsage(AudioUsageKind usage) { attributes.Usage = usage; return this; }
            public AudioAttributes Build() => attributes;
        }
    }
}
