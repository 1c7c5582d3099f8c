/*
 * Declares the kernel's components as ITormeraComponent classes. Three of them have no members.
 * The auto-rip component is a process-wide singleton that owns one business-logic object and hands
 * it out as an untyped object.
 */
using TormeraComponents;
using TormeraComponents.AutoRipContext;

namespace CaptureCore
{
    public class CaptureCoreComponent : ITormeraComponent
    {
    }
}

namespace EncodingProfiles
{
    public class EncodingProfilesComponent : ITormeraComponent
    {
    }
}

namespace PluginsManager
{
    public class PluginsManagerComponent : ITormeraComponent
    {
    }
}

namespace AutoRip
{
    public class AutoRipTormeraComponent : ITormeraComponent
    {
        /// <summary>
        /// Created on first use of the class, so every caller of Instance shares this object and
        /// its business logic.
        /// </summary>
        private static readonly AutoRipTormeraComponent s_instance = new AutoRipTormeraComponent();
        private readonly RTBusinessLogic businessLogic = new RTBusinessLogic();

        public static AutoRipTormeraComponent Instance()
        {
            return s_instance;
        }

        /// <summary>
        /// Returns object, so callers must cast to RTBusinessLogic; every call gives the same
        /// instance.
        /// </summary>
        public object GetBussinessLogic()
        {
            return businessLogic;
        }
    }
}
