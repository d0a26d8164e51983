// Pages and windows import these namespaces but use nothing from them; they are declared so the imports resolve.
namespace DorneLor.Helpers { }
namespace DorneLor.Services { }
namespace POS.Core.Printing.Thermal { }
namespace POS.Core.Interfaces.Services { }
namespace POS.Shared { }
