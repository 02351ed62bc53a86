/*
 * Tests how MainPresenter handles device packets by PkgID. The view records each call as a string,
 * and the RecordStore is a real one. The presenter is built with 2 as the page size, as the record
 * test shows. The tests cover a table head inferred from a record (2), its replacement by the
 * device's head (7), records past the first page, a clear (4), a baud-rate change (5) and unknown
 * IDs. The last test checks PaginationService.GetPage at the ends of its range.
 */
using System.Collections.Generic;
using System.Linq;
using MELRELIX.Presentation;
using MELRELIX.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MELRELIX.Tests
{
    public class MainPresenterTests
    {
        /// <summary>
        /// A view that notes each call the presenter makes.
        /// </summary>
        private sealed class NotedView : IMainView
        {
            public readonly List<string> Calls = new List<string>();
            public int Columns;

            /// <summary>
            /// Columns goes up with each AddTableColumn and is zeroed by ResetRecordView, so this
            /// answer follows the columns the presenter has asked for.
            /// </summary>
            public bool HasRecordColumns => Columns > 0;
            public void ShowDeviceInfo(JObject deviceInfo) => Calls.Add("info");
            public void ResetRecordView() { Columns = 0; Calls.Add("reset"); }
            public void SetExportEnabled(bool enabled) => Calls.Add("export " + enabled);
            public void AddTableColumn(string item, string name, int index) { Columns++; Calls.Add("column " + index + " " + item + " " + name); }
            public void AddRecordToFirstPage(JObject record, JObject[] tableHead, int rowIndex) => Calls.Add("row " + rowIndex);
            public void SetPageValue(int currentPage, int totalPages) => Calls.Add("pages " + totalPages);
            public void SetReceiveFinishedState() => Calls.Add("finished");
            public void NotifyReceiveFinished() => Calls.Add("notify finished");
            public void NotifyClearFinished() => Calls.Add("notify cleared");
            public void NotifyBaudRateChanged() => Calls.Add("notify baud");
            public void ClosePortForBaudRateChange() => Calls.Add("close port");
            public void RequestDeviceInfo() => Calls.Add("request info");
            public bool SwitchToSunnyMode() => false;
        }

        private static JObject Head(params string[] items)
        {
            // Each head item is named with a trailing "!", so the asserts can tell a name from the
            // device's head ("R!") from an inferred one, which is named by its key ("R").
            return new JObject { ["PkgID"] = 7, ["TableHead"] = new JArray(items.Select(item => new JObject { ["item"] = item, ["name"] = item + "!" })) };
        }

        private readonly NotedView view = new NotedView();
        private readonly RecordStore store = new RecordStore();
        private readonly MainPresenter presenter;

        public MainPresenterTests()
        {
            presenter = new MainPresenter(view, store, 2);
        }

        [Fact]
        public void AnInferredHeadIsReplacedByTheDevicesHead()
        {
            // With no head yet, the record's keys other than PkgID become the columns, in record
            // order: V, then R. Each column is named by its key, and then the row and page count
            // follow.
            presenter.HandlePacket(JObject.Parse("{\"PkgID\":2,\"V\":1.5,\"R\":12}"));
            Assert.True(store.IsTableHeadInferred);
            Assert.Equal(new[] { "column 0 V V", "column 1 R R", "row 0", "pages 1" }, view.Calls);

            view.Calls.Clear();
            // The device's head replaces the inferred one. The view is reset and the columns are
            // rebuilt in the device's order, R then V. As the call list shows, the stored record
            // is not redrawn.
            presenter.HandlePacket(Head("R", "V"));
            Assert.False(store.IsTableHeadInferred);
            Assert.Equal(new[] { "reset", "column 0 R R!", "column 1 V V!" }, view.Calls);
        }

        [Fact]
        public void ASecondHeadKeepsTheColumns()
        {
            presenter.HandlePacket(Head("R"));
            view.Calls.Clear();
            presenter.HandlePacket(Head("R", "V"));
            // Once a device head is in place, a further head replaces the stored head (now two
            // items) but makes no view call, so the grid keeps its columns.
            Assert.Empty(view.Calls);
            Assert.Equal(2, store.TableHead.Length);
        }

        [Fact]
        public void RecordsPastTheFirstPageAreStoredAndCountedButNotShown()
        {
            presenter.HandlePacket(Head("R"));
            view.Calls.Clear();
            for (int i = 0; i < 3; i++)
            {
                presenter.HandlePacket(new JObject { ["PkgID"] = 2, ["R"] = i });
            }

            // With 2 per page, records 0 and 1 are drawn, each followed by a page count of 1. The
            // third record is stored but not drawn, and only the page count changes, to 3 / 2
            // rounded up = 2.
            Assert.Equal(new[] { "row 0", "pages 1", "row 1", "pages 1", "pages 2" }, view.Calls);
            Assert.Equal(3, store.Count);
        }

        [Fact]
        public void ClearedEmptiesStoreAndViewThenAsksForDeviceInfo()
        {
            presenter.HandlePacket(Head("R"));
            presenter.HandlePacket(new JObject { ["PkgID"] = 2, ["R"] = 1 });
            view.Calls.Clear();
            presenter.HandlePacket(new JObject { ["PkgID"] = 4 });
            Assert.False(store.HasRecords);
            // Order on a clear: the view is emptied, the page count becomes 0, export is turned
            // off, the user is told, and only then is the device asked for its info again.
            Assert.Equal(new[] { "reset", "pages 0", "export False", "notify cleared", "request info" }, view.Calls);
        }

        [Fact]
        public void BaudRateChangeKeepsTheNewRateAndClosesThePort()
        {
            presenter.HandlePacket(new JObject { ["PkgID"] = 5, ["BaudRate"] = 9600 });
            Assert.Equal(9600, presenter.BaudRate);
            // The rate is kept before the port is closed, and the user is told first.
            Assert.Equal(new[] { "notify baud", "close port" }, view.Calls);
        }

        [Fact]
        public void AnUnknownPkgIdChangesNothing()
        {
            presenter.HandlePacket(new JObject { ["PkgID"] = 0 });
            // PkgID 42 carries a record field, yet it neither adds a row nor infers a head.
            presenter.HandlePacket(new JObject { ["PkgID"] = 42, ["R"] = 1 });
            Assert.Empty(view.Calls);
            Assert.False(store.HasTableHead);
        }

        [Fact]
        public void GetPageAtItsEdges()
        {
            List<JObject> records = Enumerable.Range(1, 5).Select(n => new JObject { ["n"] = n }).ToList();
            // Pages count from 1. Five records at 2 per page give pages {1,2}, {3,4} and {5}. Page
            // 4 lies past the end and page 0 lies before the start, and both give an empty result
            // rather than an error.
            Assert.Equal(new[] { 1, 2 }, PaginationService.GetPage(records, 1, 2).Select(r => (int)r["n"]));
            Assert.Equal(new[] { 5 }, PaginationService.GetPage(records, 3, 2).Select(r => (int)r["n"]));
            Assert.Empty(PaginationService.GetPage(records, 4, 2));
            Assert.Empty(PaginationService.GetPage(records, 0, 2));
        }
    }
}
