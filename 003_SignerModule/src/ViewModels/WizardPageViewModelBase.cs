using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace SignerModule.ViewModels
{
    /// <summary>
    /// Base of the wizard's view models: change notification, and whether the page is the one
    /// shown.
    /// </summary>
    public abstract class WizardPageViewModelBase : INotifyPropertyChanged
    {
        private bool isCurrentPage;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsCurrentPage
        {
            get { return this.isCurrentPage; }
            set
            {
                this.isCurrentPage = value;
                this.RaisePropertyChanged(() => this.IsCurrentPage);
            }
        }

        /// <summary>
        /// Raises PropertyChanged with the name of the member that the expression reads, so
        /// another view model can notify this page of one of its own properties.
        /// </summary>
        public void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            MemberExpression member = (MemberExpression)propertyExpression.Body;

            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(member.Member.Name));
            }
        }
    }
}
