// The program imports these namespaces of the imaging library but uses nothing from them; each holds one
// internal marker so that the usings resolve.
namespace Rendario.Imaging.RawImage.Base { internal static class NamespaceMarker { } }
namespace Rendario.Imaging.Wpf { internal static class NamespaceMarker { } }
