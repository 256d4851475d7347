/*
 * One list row pairs a found upgrade device with a selection flag and a position. Each setter goes
 * through SimpleViewModel.SetPropertyValue so bound views update.
 */
using Bots.TestBench.Device.Upgrade;
using Bots.TestBench.MVVM.Windows.Mvvm;

namespace Bots.Terminal.App.Models
{
    /// <summary>
    /// A row of the main list: a found device and its selection.
    /// </summary>
    public class UpgradeModule : SimpleViewModel
    {
        UpgradeDevice _UpgradeDevice;
        public UpgradeDevice UpgradeDevice
        {
            get { return _UpgradeDevice; }
            set { SetPropertyValue(ref _UpgradeDevice, value, () => UpgradeDevice); }
        }

        bool _ISelected;
        public bool ISelected
        {
            get { return _ISelected; }
            set { SetPropertyValue(ref _ISelected, value, () => ISelected); }
        }

        /// <summary>
        /// Index is set by whoever fills the list, and nothing here keeps it in step with the row's
        /// actual position.
        /// </summary>
        int _Index;
        public int Index
        {
            get { return _Index; }
            set { SetPropertyValue(ref _Index, value, () => Index); }
        }
    }
}
