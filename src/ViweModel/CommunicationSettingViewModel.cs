/*
 * Backs the communication settings dialog by editing clones of AppManager's settings, so closing
 * without Save leaves the originals untouched. Save hands the edited collection over and writes
 * it.
 */
using Bots.Terminal.App.Models;
using Bots.TestBench.MVVM.Windows.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xmas11.Tool;

namespace Bots.Terminal.App.ViweModel
{
    /// <summary>
    /// Edits a copy of the communication settings; Save puts it in place and writes it.
    /// </summary>
    public class CommunicationSettingViewModel : ViewModel
    {
        public CommunicationSettingViewModel()
        {
            CommunicationSettings = new ObservableCollection<CommunicationSetting>(AppManager.Instance.CommunicationSettings.Select(c => ObjeckEX.Clone(c)));
            // A new entry gets the current count as its priority and 115200 baud. With three
            // entries the new one gets Priority 3, which can repeat an existing priority after an
            // earlier removal.
            AddCommand = new DelegateCommand(() => CommunicationSettings.Add(new CommunicationSetting { Priority = CommunicationSettings.Count, BaudRate = 115200 }));
            // With nothing selected, Remove finds no match and the list stays unchanged.
            RemoveCommand = new DelegateCommand(() => CommunicationSettings.Remove(SelectedSetting));
            SaveCommand = new DelegateCommand(Save);
        }

        public static Array CommTypes { get; } = Enum.GetValues(typeof(CommunicationType));

        public ObservableCollection<CommunicationSetting> CommunicationSettings { get; private set; }

        public CommunicationSetting SelectedSetting { get; set; }

        public IDelegateCommand AddCommand { get; private set; }

        public IDelegateCommand RemoveCommand { get; private set; }

        public IDelegateCommand SaveCommand { get; private set; }

        private void Save()
        {
            // The edited collection itself becomes AppManager's, so later changes to it take
            // effect there directly.
            AppManager.Instance.CommunicationSettings = CommunicationSettings;
            AppManager.Instance.SaveCommunicationSettings();
            RaiseCloseRequest(true);
        }
    }
}
