/*
 * Builds the manager window and its dialogs off screen and inspects their controls to check that
 * stored data reaches each page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PrireLix.Tests
{
    public class ManagerTests : TempStore
    {
        /// <summary>
        /// Depth-first walk over every nested control, returning each one of type T.
        /// </summary>
        static IEnumerable<T> All<T>(Control parent) where T : Control
        {
            return parent.Controls.Cast<Control>().SelectMany(c => (c is T ? new[] { (T)c } : new T[0]).Concat(All<T>(c)));
        }

        [Fact]
        public void EveryPageRendersTheStoredLocationsAndHistory()
        {
            // The queued run targets a location that cannot be reached, so the Tick on the next
            // line records a failed manual preview.
            Db.Save(Unreachable("Remote copies")); Db.Queue(Db.Read().Entries.Single(), true);
            new Worker(Db, null).Tick(System.DateTime.UtcNow, () => false);
            using (var manager = new Manager(Db))
            {
                manager.Show(); Application.DoEvents();
                var grid = All<DataGridView>(manager).Single(); var buttons = All<Button>(manager).ToList();
                // The label that follows the "Locations" caption holds the count of stored
                // locations.
                Assert.Equal("1", All<Label>(manager).SkipWhile(l => l.Text != "Locations").Skip(1).First().Text);
                foreach (var page in new[] { "Dashboard", "Backup locations", "Retention policies", "Schedules", "Alerts" })
                {
                    // Each of these pages reuses the same grid, which must show the one stored
                    // location in its first column.
                    buttons.Single(b => b.Text == page).PerformClick();
                    Assert.Equal("Remote copies", grid.Rows.Cast<DataGridViewRow>().Single().Cells[0].Value);
                }
                buttons.Single(b => b.Text == "Job history").PerformClick();
                Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[3].Value == "Manual preview" && (string)r.Cells[4].Value == "Failed");
                Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[3].Value == "Added location");
                buttons.Single(b => b.Text == "Reports").PerformClick();
                Assert.Equal("Failed", grid.Rows.Cast<DataGridViewRow>().Single().Cells[2].Value);
                buttons.Single(b => b.Text == "Settings").PerformClick();
                // Searched again with Visible checked, so a button that exists but is hidden on
                // this page does not count.
                Assert.Contains(All<Button>(manager), b => b.Text == "Licensing" && b.Visible);
                buttons.Single(b => b.Text == "Help & support").PerformClick();
                Assert.Contains(All<Button>(manager), b => b.Text == "Quick start" && b.Visible);
                manager.Close();
            }
        }

        [Fact]
        public void EditorOpensOnTheRequestedTabWithTheLocationsAccount()
        {
            Db.Save(Unreachable("Remote copies"));
            // The index 1 asks the editor to open on its second tab.
            using (var dialog = new EntryDialog(Db, Db.Read().Entries.Single(), Db.Read().Global, 1, false))
            {
                Assert.Equal("Edit backup", dialog.Text);
                Assert.Equal(1, All<TabControl>(dialog).Single().SelectedIndex);
                // The account stored with the location must appear in one of the editor's text
                // boxes.
                Assert.Contains(All<TextBox>(dialog), t => t.Text == "AKIDTEST");
            }
        }

        [Fact]
        public void LicensingDialogShowsTheMachineId()
        {
            using (var dialog = new LicensingDialog(Db))
            {
                Assert.Contains("Licensing", dialog.Text);
                // The machine id is shown in full, 64 characters long.
                Assert.Contains(All<TextBox>(dialog), t => t.Text == Licence.Machine && t.Text.Length == 64);
                Assert.Contains(All<Label>(dialog), l => l.Text == "Free");
            }
        }
    }
}
