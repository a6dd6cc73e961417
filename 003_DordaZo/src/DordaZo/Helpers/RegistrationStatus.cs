/*
 * Holds a single process-wide registration status, raises PropertyChanged naming "Status" each
 * time that status is set, and turns the status into an authorization check and display text.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DordaZo.Helpers
{
    public class RegistrationStatus
    {
        public event PropertyChangedEventHandler PropertyChanged;
        EnumRegisterStatus _status = EnumRegisterStatus.Unknown;
        static RegistrationStatus instance = null;
        /// <summary>
        /// Created on first access with no locking; the private constructor stores itself in the
        /// static field, which the getter then returns.
        /// </summary>
        public static RegistrationStatus Instance
        {
            get
            {
                if (instance == null)
                {
                    new RegistrationStatus();
                }
                return instance;
            }
        }
        RegistrationStatus()
        {
            if (instance == null)
                instance = this;
        }

        public bool IsAuthorized
        {
            // Only Registered and Trial count as authorized; Expired and Unknown do not.
            get { return (Status == EnumRegisterStatus.Registered) || (Status == EnumRegisterStatus.Trial); }
        }

        public void Refresh()
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Status"));
        }
        public EnumRegisterStatus Status
        {
            get { return _status; }
            // Raises the event on every assignment, even when the new value equals the old one.
            set
            {
                _status = value;
                this.Refresh();
            }
        }
        public string StatusString
        {
            get
            {
                switch (Status)
                {
                    case (EnumRegisterStatus.Unknown):
                        return "UnRegistered";
                    case (EnumRegisterStatus.Registered):
                        return "Registered";
                    case (EnumRegisterStatus.Expired):
                        return "Expired";
                    case (EnumRegisterStatus.Trial):
                        return "Trial";
                    // Any enum value outside the four named cases also displays as "UnRegistered".
                    default:
                        return "UnRegistered";
                }
            }
        }

        /// <summary>
        /// Raises the event with whatever name is passed, while Refresh always passes "Status".
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
