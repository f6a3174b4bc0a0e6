// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A part of an open transaction that can be rolled back on its own.</summary>
    public partial class SubTransaction : IDisposable
    {
        readonly Document document;
        TransactionStatus status = TransactionStatus.Uninitialized;
        ModelSnapshot before;

        public SubTransaction(Document document)
        {
            if (document == null) throw new ArgumentNullException("document");
            this.document = document;
        }

        public TransactionStatus GetStatus() { return status; }

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started) throw new InvalidOperationException("The sub-transaction has already started.");
            if (!document.IsModifiable) throw new InvalidOperationException("A sub-transaction needs an open transaction.");
            before = new ModelSnapshot(document);
            document.open.Add(this);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            End();
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            End();
            before.Restore();
            return status = TransactionStatus.RolledBack;
        }

        void End()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The sub-transaction has not been started.");
            int at = document.open.IndexOf(this);
            if (at >= 0) document.open.RemoveRange(at, document.open.Count - at);
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }
}
