// Logger, as the Calvarex.ObdeNo.* files call it, is the common one.
global using Logger = Calvarex.Common.Utilities.Logger;

// Namespaces that files import but that hold nothing the build uses.
namespace Calvarex.ObdeNo.Common.Logging { }
namespace Calvarex.ObdeNo.Common.Tables { }
namespace Calvarex.ObdeNo.Common.Helper { }
namespace Calvarex.ObdeNo.Common.Input { }
namespace Calvarex.ObdeNo.Common.Transformations { }
namespace Calvarex.ObdeNo.Common.Analysis { }
namespace Calvarex.ObdeNo.Common.REST { }
namespace Calvarex.ObdeNo.Common.Processing.IirFilters { }
namespace Calvarex.ObdeNo.Common.Processing.Parameters { }
namespace Calvarex.ObdeNo.Common.Output.Raw { }
namespace Calvarex.ObdeNo.Common.Output.Logical { }
namespace Calvarex.ObdeNo.Translator.LogEntryTypes { }
namespace Calvarex.ObdeNo.CommonFw.Utilities { }
