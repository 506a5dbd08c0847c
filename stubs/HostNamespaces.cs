// Stand-in for the engine and the game that load the runner: src/RunnerStateStore.cs imports
// these two namespaces and uses none of their members, so they are declared empty here.
namespace UnityEngine
{
}

namespace Utils
{
}
