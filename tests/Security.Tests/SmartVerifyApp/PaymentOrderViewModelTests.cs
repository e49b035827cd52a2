/*
 * Drives PaymentOrderViewModel by navigating to ids held in the fake transaction service. The
 * first test checks that each entity type picks its order step and that a past validity gives
 * Expired instead. It also checks that texts and values come from the entity, and that an EBICS
 * order's commands wait for a password. The second test checks that rejecting an EBICS order that
 * has a stored password saves no password.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.CalvaNor.Foundation.Extensions;
using Torderel.Security.SmartVerify.App.ViewModels;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;

namespace Security.Tests.SmartVerifyApp;

public class PaymentOrderViewModelTests
{
    [Fact]
    public void NavigatedTo_SetsTheStepOfTheTransactionKind_OrExpired()
    {
        var transactions = new Transactions();
        // The first three entities stay valid for an hour. "x" expired a minute ago, so it ends up
        // Expired although it is a Konto order.
        var validTo = DateTime.UtcNow.AddHours(1);
        TransactionValueEntity[] values = [new("Betrag", "10,00 €")];
        foreach (var entity in new TransactionEntity[]
                 {
                     new ConfirmationTransactionEntity("c", validTo, "T", "D", "Ok", "No", "ok", "no", "late", values, values),
                     new EbicsTransactionEntity("e", "E1", "T", "D", "Ok", "No", "ok", "no", "late", "Bank", true, validTo, values, values),
                     new KontoTransactionEntity("k", validTo, "T", "D", "Ok", "No", "ok", "no", "late", values, values),
                     new KontoTransactionEntity("x", DateTime.UtcNow.AddMinutes(-1), "T", "D", "Ok", "No", "ok", "no", "late", values, values),
                 })
        {
            transactions.TransactionEntities.Add(entity.Id, entity);
        }
        var viewModel = new PaymentOrderViewModel(NullLogger<PaymentOrderViewModel>.Instance, new Navigator(), transactions,
            new EbicsPasswords(), new UserSettings(), new Commands());

        // Select is lazy: each id is navigated to and its step read while Assert.Equal enumerates,
        // in order c, e, k, x.
        var steps = new[] { "c", "e", "k", "x" }.Select(id => { viewModel.NavigatedTo(id); return viewModel.OrderStep; });
        Assert.Equal([PaymentOrderStep.Confirmation, PaymentOrderStep.Ebics, PaymentOrderStep.Konto, PaymentOrderStep.Expired], steps);
        viewModel.NavigatedTo("k");
        Assert.True(viewModel.IsTransActionTypeKonto);
        // Navigating to a confirmation resets IsTransActionTypeKonto set by the Konto order
        // before.
        viewModel.NavigatedTo("c");
        Assert.False(viewModel.IsTransActionTypeKonto);
        // The release and reject texts and the expired text are the entity's fifth, sixth and
        // ninth arguments: "Ok", "No" and "late".
        Assert.Equal(("Ok", "No", "late", values), (viewModel.ReleasePaymentButtonText, viewModel.RejectPaymentButtonText,
            viewModel.PaymentExpiredText, viewModel.TransactionValues));

        // An EBICS order can be answered only once a password is in the box.
        viewModel.NavigatedTo("e");
        Assert.False(viewModel.ReleasePaymentCommand.CanExecute(null));
        viewModel.EbicsPassword = "geheim".ToSecureString();
        // Once the password is set, both release and reject become executable.
        Assert.True(viewModel.ReleasePaymentCommand.CanExecute(null) && viewModel.RejectPaymentCommand.CanExecute(null));
    }

    [Fact]
    public async Task Reject_KeepsTheStoredPasswordOfAnEbicsOrder()
    {
        var transactions = new Transactions();
        TransactionValueEntity[] values = [new("Betrag", "10,00 €")];
        transactions.TransactionEntities.Add("e", new EbicsTransactionEntity("e", "E1", "T", "D", "Ok", "No", "ok", "no", "late",
            "Bank", false, DateTime.UtcNow.AddHours(1), values, values));
        // A non-empty Stored makes the fake report a stored password for any id.
        var passwords = new EbicsPasswords { Stored = "stored cms" };
        var viewModel = new PaymentOrderViewModel(NullLogger<PaymentOrderViewModel>.Instance, new Navigator(), transactions,
            passwords, new UserSettings(), new Commands());

        viewModel.NavigatedTo("e");
        // With a stored password reported, the save-password box starts checked.
        Assert.True(viewModel.IsSavePasswordChecked);
        await viewModel.RejectPaymentCommand.ExecuteAsync();

        Assert.Equal(PaymentOrderStep.Rejected, viewModel.OrderStep);
        // Rejecting writes no password even though the box is checked.
        Assert.Equal(0, passwords.Saves);
    }
}
