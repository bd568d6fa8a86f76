using System;
using System.Collections.Generic;

namespace DeviceTorravo
{
    /// <summary>
    /// The media rule's finding for one device of the list.
    /// </summary>
    internal sealed class MediaEntry
    {
        public PnpDevice Device;
        public string Kind = "";
        // Entries with the same Medium belong to one stick, card, image or phone.
        public string Medium = "";
        public string Doubt = "";
        public bool Outside;
        public bool System;

        /// <summary>
        /// A medium from outside is left out of the profile, unless Windows starts from it.
        /// </summary>
        public bool Omitted { get { return Outside && !System; } }
    }

    /// <summary>
    /// Result of RemovableMedia.Classify: every device is either omitted or kept.
    /// </summary>
    internal sealed class MediaVerdict
    {
        // False while no device list could be read.
        public bool Read;
        // Instance ids are compared without case: WMI gives them in upper case, the registry in
        // mixed case.
        public Dictionary<string, MediaEntry> Entries = new Dictionary<string, MediaEntry>(StringComparer.OrdinalIgnoreCase);
        public List<PnpDevice> Omitted = new List<PnpDevice>();
        public List<PnpDevice> Kept = new List<PnpDevice>();
        // Kept entries with a doubt.
        public List<MediaEntry> Doubts = new List<MediaEntry>();

        /// <summary>The entry for the instance id, or null.</summary>
        public MediaEntry Of(string id)
        {
            MediaEntry e;
            return Entries.TryGetValue(id, out e) ? e : null;
        }

        public bool IsOmitted(string id)
        {
            MediaEntry e = Of(id);
            return e != null && e.Omitted;
        }

        public bool IsSystem(string id)
        {
            MediaEntry e = Of(id);
            return e != null && e.System;
        }

        /// <summary>Number of distinct media among the omitted devices.</summary>
        public int MediaCount
        {
            get
            {
                var media = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (PnpDevice d in Omitted) media.Add(Of(d.InstanceId).Medium);
                return media.Count;
            }
        }

        /// <summary>Omitted devices that are connected now.</summary>
        public int OmittedPresent
        {
            get { return Omitted.FindAll(delegate(PnpDevice d) { return d.Present; }).Count; }
        }
    }
}
