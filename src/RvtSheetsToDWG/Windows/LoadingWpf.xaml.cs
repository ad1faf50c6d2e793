/*
 * A WPF window that raises PropertyChanged for data bindings and holds one MNConstraint instance.
 * OnPropertyChanged defaults the property name to the caller's member name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using JetBrains.Annotations;
using QuateVik;

namespace RvtSheetsToDWG.Windows
{
    public partial class LoadingWpf : Window, INotifyPropertyChanged
    {
        public LoadingWpf()
        {
            InitializeComponent();
        }

        private readonly MNConstraint mlaConstraint = new MNConstraint();

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
