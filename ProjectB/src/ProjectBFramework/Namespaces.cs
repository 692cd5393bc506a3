// The namespaces the first commit imports; their types all live in ProjectB.
namespace ProjectBFramework { }
namespace ProjectBFramework.IO { }
namespace ProjectBFramework.Network { }
namespace ProjectBFramework.Rendering { }
namespace ProjectBFramework.Sound { }
namespace ProjectBFramework.Text { }
namespace ProjectBFramework.Util { }
namespace SpriteSystem { }
namespace Starship { }
namespace MonoBase { }
namespace ProjectB.Graph { }
namespace ProjectB.Graphics { }
namespace ProjectB.Hud { }
namespace ProjectB.Input { }
namespace ProjectB.Landmass { }
namespace ProjectB.Player { }
namespace ProjectB.ProjectBMain { }
