// Stand-in for Unity's start-up hooks: the attribute and its load types. EngineLoop.RunInitializers runs
// the marked static methods in this order, as Unity does.
using System;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType
    {
        SubsystemRegistration = 0,
        AfterAssembliesLoaded = 1,
        BeforeSplashScreen = 2,
        BeforeSceneLoad = 3,
        AfterSceneLoad = 4
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { LoadType = loadType; }
        public RuntimeInitializeLoadType LoadType { get; }
    }
}
