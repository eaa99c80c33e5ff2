// Stand-in for the engine's asset catalogue (UnityEngine.AddressableAssets): the game's Commando
// body is its one entry, built on first request; any other key gives null.
using RoR2;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static GameObject commando;

        public static ResourceManagement.AsyncOperations.AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            object asset = null;
            if ((key as string) == "RoR2/Base/Commando/CommandoBody.prefab")
                asset = commando ? commando : commando = CommandoBody.Build();
            return new ResourceManagement.AsyncOperations.AsyncOperationHandle<T>(asset is T t ? t : default);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        internal AsyncOperationHandle(T result) { this.result = result; }
        public T WaitForCompletion() => result;
    }
}
