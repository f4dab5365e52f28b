namespace EvtaTec.Transcription
{
    /// <summary>
    /// Contact names from a tab title of the form <c>"&lt;contact&gt; | &lt;messenger&gt; recording"</c>.
    /// Only the contact part names a person; the trailing " recording" part never does.
    /// </summary>
    public static class ContactLabels
    {
        public const string DefaultContactLabel = "Contact";
        public const string DefaultOwnLabel     = "Me";

        public static string FromTitle(string title, string messengerName = null)
        {
            var t = (title ?? "").Trim();

            // The form with a contact: the contact is everything before the first pipe.
            var bar = t.IndexOf('|');
            if (bar >= 0)
            {
                var contact = t.Substring(0, bar).Trim();
                // A blank contact before the pipe, as in "| x", falls back to the default.
                return contact.Length > 0 ? contact : DefaultContactLabel;
            }

            if (t.Length == 0) return DefaultContactLabel;

            // The form without a contact: a title ending in " recording", or the messenger's name alone.
            if (t.EndsWith(" recording", System.StringComparison.OrdinalIgnoreCase)) return DefaultContactLabel;
            // A title that is only the messenger's name does not name a person.
            if (string.Equals(t, messengerName, System.StringComparison.OrdinalIgnoreCase)) return DefaultContactLabel;

            return t;
        }

        /// <summary>
        /// The tab title once the user has renamed the contact — the inverse of
        /// <see cref="FromTitle"/>. Only the contact part changes; the rest of the title stays.
        /// </summary>
        public static string TitleWithContactName(string title, string newName, string messengerName = null)
        {
            var name = (newName ?? "").Trim();
            var t    = (title   ?? "").Trim();
            // An empty new name leaves the title as it is, only trimmed.
            if (name.Length == 0) return t;

            var bar = t.IndexOf('|');
            // Keeps everything after the first pipe. Example: "Ann | Skype recording" renamed to
            // "Bob" becomes "Bob | Skype recording".
            if (bar >= 0) return name + " | " + t.Substring(bar + 1).Trim();

            // Title with no contact name in it: put the new name in front.
            var recordingPart = string.IsNullOrWhiteSpace(messengerName) ? null : messengerName.Trim() + " recording";
            // The title has no contact in it. Keep the existing " recording" part, else build one
            // from the messenger name, else keep the title itself.
            if (FromTitle(t, messengerName) == DefaultContactLabel)
            {
                var rest = t.EndsWith(" recording", System.StringComparison.OrdinalIgnoreCase) ? t : recordingPart ?? (t.Length > 0 ? t : null);
                return rest != null ? name + " | " + rest : name;
            }

            // The whole title was a contact name without a pipe, so it is replaced. The messenger
            // part is added only when a messenger name is given.
            return recordingPart != null ? name + " | " + recordingPart : name;
        }
    }
}
