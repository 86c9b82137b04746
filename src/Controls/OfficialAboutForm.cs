using System.Collections.Generic;
using ShortcutToolkit.Forms;

namespace ShortcutToolkit.Controls
{
    public class OfficialAboutForm : HighDpiForm
    {
        public class Contact
        {
            public string Label { get; set; }
            public string Value { get; set; }
            public string Url { get; set; }
        }

        public OfficialAboutForm(string title, string version, string copyright, string website, string contact, string content, IEnumerable<Contact> contacts)
        {
        }
    }
}
