/*
 * Payment order page contract, reached through parameterised navigation. OrderStep reports the
 * current PaymentOrderStep stage. The view binds to separate texts for the release and reject
 * buttons and for each outcome: released, rejected or expired.
 */
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IPaymentOrderViewModel : INavigatorAwareViewModelBase
    {
        PaymentOrderStep OrderStep { get; }

        IAsyncCommand ReleasePaymentCommand { get; }

        IAsyncCommand RejectPaymentCommand { get; }

        IAsyncCommand OpenOverviewCommand { get; }

        IEnumerable<TransactionValueEntity> TransactionValues { get; }

        /// <summary>
        /// Settable so the view can push the entered password in; it is kept as a SecureString
        /// rather than a plain string.
        /// </summary>
        SecureString EbicsPassword { get; set; }

        string EbicsName { get; }

        string Title { get; }

        string Description { get; }

        string ReleasePaymentButtonText { get; }

        string RejectPaymentButtonText { get; }

        string PaymentReleasedText { get; }

        string PaymentRejectedText { get; }

        string PaymentExpiredText { get; }

        bool IsSavePasswordChecked { get; set; }

        bool IsTransActionTypeKonto { get; set; }
    }
}
