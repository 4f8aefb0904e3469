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
        public async Task Pages_come_newest_first_with_the_total_and_details_until_cleared()
        {
            using (var folder = new TempFolder())
            {
                var history = new HistoryService(folder.Path);
                Assert.True(history.TempEnsureIsHistorySchemaDefined());
                var start = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
                for (int i = 0; i < 5; i++)
                {
                    history.Add(
                        new MediaHistoryEntry { EndedOn = start.AddMinutes(i), ItemsCount = i + 1, Type = MediaActivityType.RemoteAdd, Result = MediaActivityResult.Success },
                        Enumerable.Range(0, i + 1).Select(n => new MediaActivityItemDetails { ItemName = "f" + i + "_" + n, LocalPath = @"C:\m\f" + n, Type = MediaActivityType.RemoteAdd }));
                }

                history.Add(new ContactHistoryEntry { EndedOn = start.AddHours(1), ItemsCount = 2, HasErrors = true, Type = PimActivityType.ContactSync, Result = PimActivityResult.Error }, null);

                var first = await history.LoadHistoryPageAsync(0, 4);
                Assert.Equal(6, first.TotalItemsCount);
                Assert.Equal(new[] { 2, 5, 4, 3 }, first.Page.Select(e => e.ItemsCount).ToArray());
                var contact = Assert.IsType<ContactHistoryEntry>(first.Page.First());
                Assert.True(contact.HasErrors);
                Assert.Equal(PimActivityResult.Error, contact.Result);
                Assert.Equal(start.AddHours(1), contact.EndedOn);

                var last = await history.LoadHistoryPageAsync(1, 4);
                Assert.Equal(new[] { 2, 1 }, last.Page.Select(e => e.ItemsCount).ToArray());

                var details = (await history.LoadHistoryEntryDetails(last.Page.First())).Cast<MediaActivityItemDetails>().ToList();
                Assert.Equal(new[] { "f1_0", "f1_1" }, details.Select(d => d.ItemName).ToArray());
                Assert.Equal(MediaActivityType.RemoteAdd, details[0].Type);
                Assert.Empty(await history.LoadHistoryEntryDetails(contact));

                history.Clear();
                var cleared = await history.LoadHistoryPageAsync(0, 4);
                Assert.Equal(0, cleared.TotalItemsCount);
                Assert.Empty(cleared.Page);
            }
        }
    }
}
