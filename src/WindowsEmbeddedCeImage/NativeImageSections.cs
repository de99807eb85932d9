using System;
using System.Runtime.InteropServices;

namespace WindowsEmbeddedCeImage
{
    /// <summary>
    /// Native block holding the content of an image's file section.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ImageFileSectionContent
    {
        public IntPtr Content;
    }

    /// <summary>
    /// Native block holding the content of an image's modules section.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ImageModulesSectionContent
    {
        public IntPtr Content;
    }

    /// <summary>
    /// Native block holding an image's registry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ImageRegistry
    {
        public IntPtr Content;
    }

    /// <summary>
    /// The registry block as CeImage holds it; it has the layout of ImageRegistry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PtrImageRegistry
    {
        public IntPtr Content;
    }

    /// <summary>
    /// Releases the native blocks; every block and its content are allocated with
    /// Marshal.AllocHGlobal.
    /// </summary>
    internal static unsafe class NativeImageSections
    {
        public static void DestroyImageFileSectionContent(ImageFileSectionContent* section)
        {
            Release(ref section->Content);
        }

        public static void DestroyImageModulesSectionContent(ImageModulesSectionContent* section)
        {
            Release(ref section->Content);
        }

        public static void DestroyImageRegistry(ImageRegistry* registry)
        {
            Release(ref registry->Content);
        }

        public static void Delete(void* block)
        {
            Marshal.FreeHGlobal((IntPtr)block);
        }

        private static void Release(ref IntPtr content)
        {
            if (content != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(content);
                content = IntPtr.Zero;
            }
        }
    }
}
