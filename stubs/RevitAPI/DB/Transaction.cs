// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A change to a document. Start takes a snapshot of the model; RollBack (or disposing a
    /// started transaction) puts it back; Commit keeps the changes and tells the document's
    /// updaters and DocumentChanged listeners what was added, changed and deleted.
    /// </summary>
    public partial class Transaction : IDisposable
    {
        readonly Document document;
        readonly string name;
        TransactionStatus status = TransactionStatus.Uninitialized;
        FailureHandlingOptions failureOptions = new FailureHandlingOptions();
        ModelSnapshot before;

        public Transaction(Document document, string name)
        {
            if (document == null) throw new ArgumentNullException("document");
            this.document = document;
            this.name = name;
        }

        public Transaction(Document document) : this(document, "") { }

        public string GetName() { return name; }
        public TransactionStatus GetStatus() { return status; }

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started) throw new InvalidOperationException("The transaction has already started.");
            if (document.IsModifiable) throw new InvalidOperationException("Starting a new transaction is not permitted: another transaction is open in this document.");
            before = new ModelSnapshot(document);
            document.open.Add(this);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            Close();
            status = TransactionStatus.Committed;
            document.Committed(before);
            return status;
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            Close();
            before.Restore();
            return status = TransactionStatus.RolledBack;
        }

        void Close()
        {
            // Sub-transactions still open inside this one end with it.
            int at = document.open.IndexOf(this);
            if (at >= 0) document.open.RemoveRange(at, document.open.Count - at);
        }

        public FailureHandlingOptions GetFailureHandlingOptions() { return failureOptions; }
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { failureOptions = options ?? new FailureHandlingOptions(); }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }
}
