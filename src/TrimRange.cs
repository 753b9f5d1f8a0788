/*
 * Holds a numbered range with initial and current start and end values, plus a change flag and
 * status text, for display in a bound list. The current values, flag and status raise
 * PropertyChanged from their setters so bound views refresh.
 */
using System.ComponentModel;

namespace TrimViewer
{
    /// <summary>
    /// Listbox Binding Class
    /// </summary>
    public class TrimRange : INotifyPropertyChanged
    {
        public int No { get; set; }

        /// <summary>
        /// InitStart and InitEnd raise no notification, so bound views do not refresh when they
        /// change.
        /// </summary>
        public int InitStart { get; set; }

        public int InitEnd { get; set; }

        private int _start;
        public int Start
        {
            get { return this._start; }
            set
            {
                this._start = value;
                // The event fires on every assignment, even when the value is unchanged.
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Start)));
            }
        }

        private int _end;
        public int End
        {
            get { return this._end; }
            set
            {
                this._end = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.End)));
            }
        }

        private bool _isChange;
        public bool IsChange
        {
            get { return this._isChange; }
            set
            {
                this._isChange = value;

                // True sets Status to "*Change" and false clears it; Status raises its own event
                // before IsChange's fires.
                if (value == true) {
                    this.Status = "*Change";
                }
                else {
                    this.Status = "";
                }

                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsChange)));
            }
        }

        private string _status;
        public string Status
        {
            get { return this._status; }
            set
            {
                this._status = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Status)));
            }
        }

        /// <summary>
        /// Property Change Event
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
