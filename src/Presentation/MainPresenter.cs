using System.Linq;
using MELRELIX.Services;
using Newtonsoft.Json.Linq;

namespace MELRELIX.Presentation
{
    /// <summary>
    /// Turns each packet from the device into changes of the record store and the main window.
    /// </summary>
    internal sealed class MainPresenter
    {
        private readonly IMainView view;
        private readonly RecordStore recordStore;
        private readonly int pageSize;

        public MainPresenter(IMainView view, RecordStore recordStore, int pageSize)
        {
            this.view = view;
            this.recordStore = recordStore;
            this.pageSize = pageSize;
        }

        public int BaudRate { get; set; }

        public void HandlePacket(JObject packet)
        {
            switch ((int?)packet["PkgID"])
            {
                case 1:
                    view.ShowDeviceInfo(packet);
                    break;
                case 7:
                    HandleTableHead(packet["TableHead"].Children<JObject>().ToArray());
                    break;
                case 2:
                    HandleRecord(packet);
                    break;
                case 3:
                    view.SetReceiveFinishedState();
                    view.NotifyReceiveFinished();
                    break;
                case 4:
                    recordStore.ResetRecords();
                    view.ResetRecordView();
                    view.SetPageValue(1, 0);
                    view.SetExportEnabled(false);
                    view.NotifyClearFinished();
                    // Asked again so that Used and Remain show the emptied device.
                    view.RequestDeviceInfo();
                    break;
                case 5:
                    BaudRate = (int)packet["BaudRate"];
                    view.NotifyBaudRateChanged();
                    view.ClosePortForBaudRateChange();
                    break;
            }
        }

        private void HandleTableHead(JObject[] tableHead)
        {
            // Columns made from an inferred head give way to the device's; columns made from the
            // device's head stay, and the window renames their headers itself.
            bool replaceColumns = !view.HasRecordColumns || recordStore.IsTableHeadInferred;
            recordStore.SetTableHead(tableHead, false);
            if (replaceColumns)
            {
                view.ResetRecordView();
                AddColumns(tableHead);
            }
        }

        private void HandleRecord(JObject record)
        {
            if (!recordStore.HasTableHead)
            {
                JObject[] inferred = record.Properties()
                    .Where(field => field.Name != "PkgID")
                    .Select(field => new JObject { ["item"] = field.Name, ["name"] = field.Name })
                    .ToArray();
                recordStore.SetTableHead(inferred, true);
                AddColumns(inferred);
            }

            recordStore.AddRecord(record);
            int rowIndex = recordStore.Count - 1;
            if (rowIndex < pageSize)
            {
                view.AddRecordToFirstPage(record, recordStore.TableHead, rowIndex);
            }
            view.SetPageValue(1, (recordStore.Count + pageSize - 1) / pageSize);
        }

        private void AddColumns(JObject[] tableHead)
        {
            for (int i = 0; i < tableHead.Length; i++)
            {
                view.AddTableColumn((string)tableHead[i]["item"], (string)tableHead[i]["name"], i);
            }
        }
    }
}
