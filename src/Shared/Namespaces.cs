// Namespaces that files import and that hold nothing of their own yet.
namespace Shared.Web { }
namespace Shared.Client.Ssl { }
namespace Shared.TransferObjects.Beans { }
namespace Shared.Communication.Hypertext { }
namespace Shared.Utility.OsHandling { }
namespace Shared.Client.Logic.Extensions { }
namespace Shared.Client.Tokens.Contracts { }
namespace Shared.Enforcement { }
namespace Shared.JsonRPC { }
namespace Shared.Base.Extensions { }
