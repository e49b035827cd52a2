/*
 * One transaction entry, as held in the overview's Transactions list. Id, values, expiry and the
 * details command are settable, so an item can be filled after construction. State and the icon
 * visibility flags are read-only to callers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface ITransactionViewModel: IBindableBase, INotifyPropertyChanged
    {
        string? Id { get; set; }

        ICommand? OpenDetailsCommand { get; set; }

        IEnumerable<TransactionValueEntity>? TransactionValues { get; set; }

        DateTime ValidTo { get; set; }

        TransactionState State { get; }

        bool IsTorderelKonto { get; }

        bool IsLoginIconVisible { get; }

        bool IsCredCardIconVisible { get; }
    }
}
