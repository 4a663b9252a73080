// Stand-in for the game's assemblies (assembly_valheim, assembly_utils, assembly_guiutils and the small ones
// the code names): the type skeleton. Every class here is partial; the two game helpers fill the members in
// the other files of this folder (characters and world objects in one half, the net, world and GUI in the other).
using UnityEngine;

public partial interface Hoverable { }
public partial interface Interactable { }
public partial interface IDestructible { }
public partial interface IProjectile { }
public partial interface IMonoUpdater { }

// Characters, AI, items and world objects (half A)
public partial class Character : MonoBehaviour, IDestructible, Hoverable { }
public partial class Humanoid : Character { }
public partial class Player : Humanoid { }
public partial class BaseAI : MonoBehaviour { }
public partial class MonsterAI : BaseAI { }
public partial class AnimalAI : BaseAI { }
public partial class Tameable : MonoBehaviour, Interactable, Hoverable { }
public partial class Procreation : MonoBehaviour { }
public partial class CharacterDrop : MonoBehaviour { }
public partial class CharacterAnimEvent : MonoBehaviour { }
public partial class VisEquipment : MonoBehaviour { }
public partial class FootStep : MonoBehaviour { }
public partial class LevelEffects : MonoBehaviour { }
public partial class Ragdoll : MonoBehaviour { }
public partial class Skills : MonoBehaviour { }
public partial class SEMan { }
public partial class StatusEffect : ScriptableObject { }
public partial class SE_Stats : StatusEffect { }
public partial class SE_Poison : StatusEffect { }
public partial class SE_Burning : StatusEffect { }
public partial class SE_Frost : StatusEffect { }
public partial class SE_Harpooned : StatusEffect { }
public partial class SE_Finder : StatusEffect { }
public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable { }
public partial class Inventory { }
public partial class Attack { }
public partial class HitData { }
public partial class Recipe : ScriptableObject { }
public partial class Piece : StaticTarget { }
public partial class StaticTarget : MonoBehaviour { }
public partial class PieceTable : MonoBehaviour { }
public partial class WearNTear : MonoBehaviour, IDestructible { }
public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable { }
public partial class StationExtension : MonoBehaviour, Hoverable { }
public partial class CookingStation : MonoBehaviour, Hoverable, Interactable { }
public partial class Container : MonoBehaviour, Hoverable, Interactable { }
public partial class Fireplace : MonoBehaviour, Hoverable, Interactable { }
public partial class Smelter : MonoBehaviour { }
public partial class Beehive : MonoBehaviour, Hoverable, Interactable { }
public partial class Plant : SlowUpdate, Hoverable { }
public partial class SlowUpdate : MonoBehaviour { }
public partial class Pickable : MonoBehaviour, Hoverable, Interactable { }
public partial class PickableItem : MonoBehaviour, Hoverable, Interactable { }
public partial class Destructible : MonoBehaviour, IDestructible { }
public partial class MineRock : MonoBehaviour, IDestructible, Hoverable { }
public partial class MineRock5 : MonoBehaviour, IDestructible, Hoverable { }
public partial class TreeBase : MonoBehaviour, IDestructible { }
public partial class TreeLog : MonoBehaviour, IDestructible { }
public partial class DropOnDestroyed : MonoBehaviour { }
public partial class Door : MonoBehaviour, Hoverable, Interactable { }
public partial class Chair : MonoBehaviour, Hoverable, Interactable { }
public partial class Ladder : MonoBehaviour, Hoverable, Interactable { }
public partial class ItemStand : MonoBehaviour, Hoverable, Interactable { }
public partial class Switch : MonoBehaviour, Hoverable, Interactable { }
public partial class Trader : MonoBehaviour, Hoverable, Interactable { }
public partial class Ship : MonoBehaviour { }
public partial class ShipControlls : MonoBehaviour, Hoverable, Interactable { }
public partial class Sadle : MonoBehaviour, Hoverable, Interactable { }
public partial class Vagon : MonoBehaviour, Hoverable, Interactable { }
public partial class Feast : MonoBehaviour { }
public partial class Aoe : MonoBehaviour, IProjectile { }
public partial class Projectile : MonoBehaviour, IProjectile { }
public partial class ImpactEffect : MonoBehaviour { }
public partial class TimedDestruction : MonoBehaviour { }
public partial class Teleport : MonoBehaviour, Hoverable, Interactable { }
public partial class Vegvisir : MonoBehaviour, Hoverable, Interactable { }
public partial class Beacon : MonoBehaviour { }
public partial class Leviathan : MonoBehaviour { }
public partial class Fish : MonoBehaviour, Hoverable, Interactable { }
public partial class FishingFloat : MonoBehaviour { }
public partial class Gibber : MonoBehaviour { }
public partial class RandomFlyingBird : MonoBehaviour { }
public partial class SpawnArea : MonoBehaviour { }
public partial class CreatureSpawner : MonoBehaviour { }
public partial class TombStone : MonoBehaviour, Hoverable, Interactable { }
public partial class PrivateArea : MonoBehaviour, Hoverable, Interactable { }
public partial class Demister : MonoBehaviour { }
public partial class EffectArea : MonoBehaviour { }
public partial class CinderSpawner : MonoBehaviour { }
public partial class WeakSpot : MonoBehaviour { }
public partial class NpcTalk : MonoBehaviour { }
public partial class HoverText : MonoBehaviour, Hoverable { }
public partial class EffectList { }
public partial class DropTable { }

// The net, the world and the GUI (half B)
public partial class ZNet : MonoBehaviour { }
public partial class ZNetPeer { }
public partial class ZNetView : MonoBehaviour { }
public partial class ZNetScene : MonoBehaviour { }
public partial class ZDO { }
public partial class ZDOMan { }
public partial class ZPackage { }
public partial class ZRoutedRpc { }
public partial class ZSyncAnimation : MonoBehaviour { }
public partial class ZSyncTransform : MonoBehaviour { }
public partial class ZSFX : MonoBehaviour { }
public partial class ZInput { }
public partial class ObjectDB : MonoBehaviour { }
public partial class Game : MonoBehaviour { }
public partial class GameCamera : MonoBehaviour { }
public partial class ZoneSystem : MonoBehaviour { }
public partial class WorldGenerator { }
public partial class Heightmap : MonoBehaviour { }
public partial class HeightmapBuilder { }
public partial class TerrainComp : MonoBehaviour { }
public partial class TerrainModifier : MonoBehaviour { }
public partial class ClutterSystem : MonoBehaviour { }
public partial class InstanceRenderer : MonoBehaviour { }
public partial class Location : MonoBehaviour { }
public partial class LocationProxy : MonoBehaviour { }
public partial class MusicLocation : MonoBehaviour { }
public partial class StaticPhysics : MonoBehaviour { }
public partial class Room : MonoBehaviour { }
public partial class DungeonGenerator : MonoBehaviour { }
public partial class DungeonDB : MonoBehaviour { }
public partial class SpawnSystem : MonoBehaviour { }
public partial class SpawnSystemList : MonoBehaviour { }
public partial class EnvMan : MonoBehaviour { }
public partial class EnvSetup { }
public partial class EnvZone : MonoBehaviour { }
public partial class WaterVolume : MonoBehaviour { }
public partial class Thunder : MonoBehaviour { }
public partial class Pathfinding : MonoBehaviour { }
public partial class Terminal : MonoBehaviour { }
public partial class Chat : Terminal { }
public partial class Console : Terminal { }
public partial class Localization { }
public partial class Hud : MonoBehaviour { }
public partial class Minimap : MonoBehaviour { }
public partial class InventoryGui : MonoBehaviour { }
public partial class InventoryGrid : MonoBehaviour { }
public partial class StoreGui : MonoBehaviour { }
public partial class TextsDialog : MonoBehaviour { }
public partial class MessageHud : MonoBehaviour { }
public partial class Menu : MonoBehaviour { }
public partial class EnemyHud : MonoBehaviour { }
public partial class DamageText : MonoBehaviour { }
public partial class HotkeyBar : MonoBehaviour { }
public partial class UITooltip : MonoBehaviour { }
public partial class GuiBar : MonoBehaviour { }
public partial class TabHandler : MonoBehaviour { }
public partial class TextInput : MonoBehaviour { }
public partial class TextViewer : MonoBehaviour { }
public partial class UIGroupHandler : MonoBehaviour { }
public static partial class Utils { }
public static partial class ZDOVars { }
