// Stand-in for the game's mod API: a namespace that the script names and calls nothing from.
namespace UnityHeat
{
}
