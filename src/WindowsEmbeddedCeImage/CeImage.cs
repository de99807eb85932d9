/*
 * Holds three natively allocated image sections (file, modules and registry) through raw pointers
 * and frees them on disposal. Dispose() calls Dispose(true), which runs ReleaseNativeResources to
 * tear down whichever sections are set, and then suppresses finalization.
 */
using System;

namespace WindowsEmbeddedCeImage
{
    public class CeImage : IDisposable
    {
        private int m_ImageIdentifier;
        private unsafe ImageFileSectionContent* m_ImageFileSectionContent;
        private unsafe ImageModulesSectionContent* m_ImageModulesSectionContent;
        private unsafe PtrImageRegistry* m_ImageRegistry;

        private unsafe void ReleaseNativeResources()
        {
            ImageFileSectionContent* fileSection = m_ImageFileSectionContent;
            if (fileSection != null)
            {
                // Each section's contents are destroyed before its own block is deleted, and a
                // null pointer skips both steps. Each field is then cleared, so a second Dispose
                // frees nothing.
                NativeImageSections.DestroyImageFileSectionContent(fileSection);
                NativeImageSections.Delete(fileSection);
                m_ImageFileSectionContent = null;
            }

            ImageModulesSectionContent* modulesSection = m_ImageModulesSectionContent;
            if (modulesSection != null)
            {
                NativeImageSections.DestroyImageModulesSectionContent(modulesSection);
                NativeImageSections.Delete(modulesSection);
                m_ImageModulesSectionContent = null;
            }

            PtrImageRegistry* registry = m_ImageRegistry;
            if (registry != null)
            {
                // The destroy call takes the pointer cast to ImageRegistry*, while Delete is given
                // the uncast PtrImageRegistry* pointer.
                NativeImageSections.DestroyImageRegistry((ImageRegistry*)registry);
                NativeImageSections.Delete(registry);
                m_ImageRegistry = null;
            }
        }

        /// <summary>
        /// A derived override must call this base method, or the native sections are never freed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only a true argument releases anything; Dispose(false) leaves all three pointers
            // untouched.
            if (disposing)
                ReleaseNativeResources();
        }

        public void Dispose()
        {
            Dispose(true);
            // Called after the release so the runtime skips finalizing an object that has already
            // freed its native memory.
            GC.SuppressFinalize(this);
        }
    }
}
