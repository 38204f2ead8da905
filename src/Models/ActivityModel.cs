/*
 * Holds one activity message row for display, with commands supplied by the view model; only
 * IsDeleted raises change notifications, through its generated property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;

namespace zalvimex.eid.reader.Models
{
    public partial class ActivityModel : ObservableObject
    {
        public Guid? ActivityId { get; set; }
        public string Message { get; set; }

        public ICommand NavigateCommand { get; set; }
        public ICommand CloseCommand { get; set; }

        [ObservableProperty]
        bool isDeleted;

        public ICommand UndoCommand { get; set; }
    }
}
