// Stand-ins for namespaces of the maker's libraries that the library names only in using lines.
// A namespace reaches another assembly only through a type, hence one empty marker in each.
namespace InitConnect { internal static class NamespaceMarker { } }
namespace initconnect { internal static class NamespaceMarker { } }
namespace Initconnect { internal static class NamespaceMarker { } }
namespace shortage { internal static class NamespaceMarker { } }
namespace Controldatabase { internal static class NamespaceMarker { } }
namespace Ldallexception { internal static class NamespaceMarker { } }
