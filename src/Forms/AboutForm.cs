/*
 * Builds the about dialog by passing its text fields to the OfficialAboutForm base and turning
 * online contact records into the base form's Contact items. The contacts come from the online
 * platform's cached data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    public sealed class AboutForm : Controls.OfficialAboutForm
    {
        /// <summary>
        /// A null contact list becomes empty and null entries are dropped. Each label falls back to
        /// the contact's Type when Net35.IsWhite is true for its Label.
        /// </summary>
        public AboutForm(string title, string version, string copyright, string website, string contact, string content, List<OnlineContactDto> contacts)
            : base(title, version, copyright, website, contact, content, (contacts ?? new List<OnlineContactDto>()).Where(c => c != null).Select(c => new ShortcutToolkit.Controls.OfficialAboutForm.Contact { Label = (Net35.IsWhite(c.Label) ? c.Type : c.Label), Value = c.Value, Url = c.LinkUrl }))
        {
        }

        public static List<OnlineContactDto> LoadContacts()
        {
            // A thrown exception, a missing cache or a missing contact list each yield an empty
            // list, so the dialog can still open without online data.
            try { return new OnlinePlatformService().LoadCache()?.Contacts ?? new List<OnlineContactDto>(); }
            catch { return new List<OnlineContactDto>(); }
        }
    }
}
