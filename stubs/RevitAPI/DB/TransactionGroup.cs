// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Transactions made as one step: a rolled-back group leaves the document as it was at Start.</summary>
    public partial class TransactionGroup : IDisposable
    {
        readonly Document document;
        readonly string name;
        TransactionStatus status = TransactionStatus.Uninitialized;
        ModelSnapshot before;

        public TransactionGroup(Document document, string name)
        {
            if (document == null) throw new ArgumentNullException("document");
            this.document = document;
            this.name = name;
        }

        public TransactionGroup(Document document) : this(document, "") { }

        public TransactionStatus GetStatus() { return status; }

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started) throw new InvalidOperationException("The group has already started.");
            if (document.IsModifiable) throw new InvalidOperationException("A transaction group cannot start while a transaction is open.");
            before = new ModelSnapshot(document);
            document.open.Add(this);
            return status = TransactionStatus.Started;
        }

        /// <summary>
        /// In this stub Assimilate does just what Commit does, while in Revit Assimilate merges the
        /// group's transactions into one undo step named after the group, and Commit keeps them as
        /// separate steps.
        /// </summary>
        public TransactionStatus Assimilate() { return End(TransactionStatus.Committed); }
        public TransactionStatus Commit() { return End(TransactionStatus.Committed); }

        public TransactionStatus RollBack()
        {
            End(TransactionStatus.RolledBack);
            before.Restore();
            return status;
        }

        TransactionStatus End(TransactionStatus to)
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The group has not been started.");
            int at = document.open.IndexOf(this);
            if (document.open.Count > at + 1) throw new InvalidOperationException("A transaction inside the group is still open.");
            if (at >= 0) document.open.RemoveAt(at);
            return status = to;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) { document.open.RemoveRange(document.open.IndexOf(this), document.open.Count - document.open.IndexOf(this)); before.Restore(); status = TransactionStatus.RolledBack; }
        }
    }
}
