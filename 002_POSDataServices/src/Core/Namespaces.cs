// SyncService and LanSyncService import these namespaces but use nothing from them; they are declared so the imports resolve.
namespace POS.Core.Printing { }
namespace POS.Core.Interfaces { }
