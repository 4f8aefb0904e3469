/*
 * Checks that HistoryService stores a media entry and a contact entry together and gives the
 * contact entry back as its own type, with its own fields.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using VELNORA.ComponentModel;
using VELNORA.Model;
using Xunit;

namespace VELNORA.Tests.Core
{
    public class HistoryServiceTests
    {
        [Fact]
        public async Task A_contact_entry_is_read_back_as_one_and_has_no_details()
        {
            using (var folder = new TempFolder())
            {
                var history = new HistoryService(folder.Path);
                // Add is called only after the schema check reports success.
                Assert.True(history.TempEnsureIsHistorySchemaDefined());
                history.Add(new MediaHistoryEntry { EndedOn = DateTime.UtcNow.AddMinutes(-1), ItemsCount = 1, Type = MediaActivityType.RemoteAdd, Result = MediaActivityResult.Success }, null);
                history.Add(new ContactHistoryEntry { EndedOn = DateTime.UtcNow, ItemsCount = 2, HasErrors = true, Type = PimActivityType.ContactSync, Result = PimActivityResult.Error }, null);

                // The contact entry ended a minute after the media entry, and the test expects it
                // first in page 0 of size 4.
                var contact = Assert.IsType<ContactHistoryEntry>((await history.LoadHistoryPageAsync(0, 4)).Page.First());
                Assert.True(contact.HasErrors);
                Assert.Equal(PimActivityResult.Error, contact.Result);
                Assert.Empty(await history.LoadHistoryEntryDetails(contact));
            }
        }
    }
}
