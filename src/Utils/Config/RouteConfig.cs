using Microsoft.AspNetCore.Mvc;

namespace obnora.Utils.Config
{
    // Base class of the controllers that route under api/Pipeline/Board (CloseDealController).
    public abstract class RouteConfig : ControllerBase
    {
    }
}
