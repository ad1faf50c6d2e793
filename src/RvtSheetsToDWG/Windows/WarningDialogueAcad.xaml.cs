/*
 * Shows a warning window whose three buttons each record a choice in a static field and close the
 * window: 1 for restart, 2 for continue, 3 for cancel.
 */
using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using JetBrains.Annotations;

namespace RvtSheetsToDWG.Windows {
    /// <summary>
    /// Логика взаимодействия для WarningDialogueAcad.xaml
    /// </summary>
    public partial class WarningDialogueAcad : Window, INotifyPropertyChanged {
			
        
        /// <summary>
        /// Static, so the value is shared by all instances and keeps the last choice until another
        /// button sets it; closing the window without a button leaves it unchanged.
        /// </summary>
        public static int WarningResultNumber;
        
        public WarningDialogueAcad( string layoutName) {
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        
        private void btnRestart_Click(object sender, RoutedEventArgs e) {
	        WarningResultNumber = 1;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
						WarningResultNumber = 3;
            Close();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e) {
			WarningResultNumber = 2;
            Close();
        }
    }
		
}
