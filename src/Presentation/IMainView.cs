using Newtonsoft.Json.Linq;

namespace MELRELIX.Presentation
{
    /// <summary>
    /// What MainPresenter asks of the main window.
    /// </summary>
    public interface IMainView
    {
        bool HasRecordColumns { get; }

        void ShowDeviceInfo(JObject deviceInfo);

        void ResetRecordView();

        void SetExportEnabled(bool enabled);

        void AddTableColumn(string item, string name, int index);

        void AddRecordToFirstPage(JObject record, JObject[] tableHead, int rowIndex);

        void SetPageValue(int currentPage, int totalPages);

        void SetReceiveFinishedState();

        void NotifyReceiveFinished();

        void NotifyClearFinished();

        void NotifyBaudRateChanged();

        void ClosePortForBaudRateChange();

        void RequestDeviceInfo();

        bool SwitchToSunnyMode();
    }
}
