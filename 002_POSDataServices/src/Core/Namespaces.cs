// SyncService and LanSyncService import these namespaces; the types they hold live with 003's printing and services.
namespace POS.Core.Printing { }
namespace POS.Core.Interfaces { }
