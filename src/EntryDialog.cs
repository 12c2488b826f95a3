using System.Windows.Forms;

namespace PrireLix
{
    sealed partial class EntryDialog
    {
        /// <summary>
        /// Adds a full-width muted note to the tab most recently created by Tab.
        /// </summary>
        void Explain(string text) { Note(Ui.Label(text)); }
    }
}
