/*
 * Treats a null reference, a null path or a zero-length path as empty.
 */
namespace Genesy.Core {
    public static class GenesyReferenceExtension {
        public static bool IsEmpty(this GenesyNavigationReference reference) {
            return reference == null || reference.Path == null || reference.Path.Length == 0;
        }
    }
}
