/*
 * Adds a revival charm, its broken form, a rescue potion and the mead base that ferments into that
 * potion to the game, with English and German text for all of them. Awake binds settings, adds
 * translations, defers item creation until vanilla prefabs exist, applies the Harmony patches and
 * starts loading audio. Each frame, Update runs the settings, network and downed-signal helpers,
 * then compares a joined string of the synchronized settings so that recipes and the fermenter
 * entry are rewritten only when one of those values changes. Static helpers give, normalize and
 * repair broken anchors and post localized centre messages.
 */
using BepInEx; using HarmonyLib; using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers; using Jotunn.Utils; using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using UnityEngine;
namespace Seelenanker {
/// <summary>
/// EveryoneMustHaveMod with Patch strictness makes Jotunn require the plugin on every peer, with
/// matching versions down to the patch number.
/// </summary>
[BepInPlugin(Id,"Soul Anchor","1.0.1")][BepInDependency(Jotunn.Main.ModGuid)][NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class Plugin:BaseUnityPlugin{
 /// <summary>
 /// The constants are prefab names, and other code identifies the items in inventories by comparing
 /// m_dropPrefab.name against them. Instance is set in Awake and is required by Log and LogInfo.
 /// </summary>
 public const string Id="selveRo.valheim.soulanchor"; public const string Totem="SoulAnchor"; public const string BrokenTotem="BrokenSoulAnchor"; public const string Potion="EirsBreath"; public const string MeadBase="EirsBrew"; internal static Plugin Instance;
 /// <summary>
 /// appliedRecipeSettings holds the last settings signature written into the recipes, and null
 /// forces a rewrite. runtimeFermenterConversion caches the fermenter's live entry so it can be
 /// removed and re-added when the potion is toggled.
 /// </summary>
 private Harmony harmony; private CustomItem totemItem,brokenTotemItem,meadItem; private CustomItemConversion fermenterConversion; private Fermenter.ItemConversion runtimeFermenterConversion; private string appliedRecipeSettings;
 /// <summary>
 /// Settings are bound first because the translations, the items and the log line all read them.
 /// </summary>
 private void Awake(){Instance=this;ModSettings.Bind(Config);var loc=LocalizationManager.Instance.GetLocalization();string lang="English";
 // The keys are used elsewhere with a "$" prefix. {0} and {1} are filled by string.Format; for
 // sa_rescued and sa_totem_used, Say passes grace seconds first and cooldown seconds second.
 loc.AddTranslation(ref lang,new Dictionary<string,string>{
  {"sa_totem","Soul Anchor"},{"sa_totem_desc","An old wooden anchor marked with a soul sign. Breaks on a lethal blow and calls you back to life."},
  {"sa_broken_totem","Broken Soul Anchor"},{"sa_broken_totem_desc","A Soul Anchor split by the force of revival. It can be reforged at a black forge."},
  {"sa_potion","Eir's Breath"},{"sa_potion_desc","A potent draught carrying Eir's breath. Use it from the hotbar on a nearby downed ally to call them back to life."},
  {"sa_base","Mead mixture: Eir's Brew"},{"sa_base_desc","A rich mead mixture prepared at the mead ketill. Ferments into Eir's Breath."},
  {"sa_downed","Downed – {0} s left to be rescued"},{"sa_giveup_progress","Giving up: {0}%"},{"sa_downed_cooldown","Revival available again in {0} s"},{"sa_cooldown","Eir's call is not ready yet ({0} s)."},{"sa_hint","Use Eir's Breath from your hotbar (max. 3 m)"},{"sa_giveup_hint","Give up: [R] / {0}, or hold Interact for 2 s"},
  {"sa_rescued","Revived! Protected for {0} seconds. Revival cooldown: {1} seconds."},
  {"sa_totem_used","Your Soul Anchor breaks and saves you! Protected for {0} seconds; revival cooldown: {1} seconds."},
  {"sa_invalid","Aim at a downed ally within 3 metres."},{"sa_sent","Confirming rescue …"},{"sa_success","Ally revived!"},
  {"sa_refund","Rescue unavailable. Potion refunded."},{"sa_pending","The previous rescue is still awaiting the other player's reply."},
  {"sa_grace","Back among the living"},{"sa_grace_desc","Protected from damage after revival."},
  {"sa_totem_grace","Soul Anchor's Aegis"},{"sa_totem_grace_desc","The Soul Anchor shields you from damage after pulling you back to life."},
  {"sa_revival_cooldown","Revival Exhaustion"},{"sa_revival_cooldown_desc","You cannot be revived again until this countdown ends."},
  {"sa_warning","Only {0} seconds remain!"},{"sa_last_death","Last Death Location"}});
 // The German table uses the same keys. lang is reused, and it is passed by ref because
 // AddTranslation takes it that way.
 lang="German";loc.AddTranslation(ref lang,new Dictionary<string,string>{
  {"sa_totem","Seelenanker"},{"sa_totem_desc","Ein mit einem Seelenzeichen versehener Anker aus altem Holz. Zerbricht bei einem tödlichen Treffer und ruft dich ins Leben zurück."},
  {"sa_broken_totem","Gebrochener Seelenanker"},{"sa_broken_totem_desc","Ein von der Kraft der Wiederbelebung gespaltener Seelenanker. Er kann an einer Schwarzschmiede neu gebunden werden."},
  {"sa_potion","Eirs Atem"},{"sa_potion_desc","Ein kräftiger Trank mit dem Atem Eirs. Benutze ihn aus der Schnellleiste auf einen kampfunfähigen Verbündeten in Reichweite, um ihn ins Leben zurückzurufen."},
  {"sa_base","Metmischung: Eirs Sud"},{"sa_base_desc","Eine süße, kräftige Metmischung aus dem Metkocher. Im Gärer entsteht daraus Eirs Atem."},
  {"sa_downed","Kampfunfähig – Rettung noch {0} s möglich"},{"sa_giveup_hint","Aufgeben: [R] / {0} oder Interagieren 2 s halten"},{"sa_giveup_progress","Aufgeben: {0}%"},{"sa_downed_cooldown","Wiederbelebung wieder möglich in {0} s"},{"sa_cooldown","Eirs Ruf ist noch nicht bereit ({0} s)."},{"sa_hint","Eirs Atem aus der Schnellleiste anwenden (max. 3 m)"},
  {"sa_rescued","Wiederbelebt! {0} Sekunden Schutz. Erneute Wiederbelebung in {1} Sekunden möglich."},
  {"sa_totem_used","Dein Seelenanker zerbricht und rettet dich! {0} Sekunden Schutz; {1} Sekunden Abklingzeit."},
  {"sa_invalid","Sieh einen kampfunfähigen Gefährten aus höchstens 3 Metern an."},{"sa_sent","Rettung wird bestätigt …"},{"sa_success","Gefährte gerettet!"},
  {"sa_refund","Rettung nicht mehr möglich. Trank zurückerstattet."},{"sa_pending","Die vorherige Rettung wartet noch auf die Antwort des Mitspielers."},
  {"sa_grace","Zurück im Leben"},{"sa_grace_desc","Nach der Wiederbelebung vor Schaden geschützt."},
  {"sa_totem_grace","Schutz des Seelenankers"},{"sa_totem_grace_desc","Der Seelenanker schützt dich vor Schaden, nachdem er dich ins Leben zurückgerufen hat."},{"sa_revival_cooldown","Wiederbelebungs-Erschöpfung"},{"sa_revival_cooldown_desc","Bis dieser Countdown endet, kannst du nicht erneut wiederbelebt werden."},{"sa_warning","Nur noch {0} Sekunden!"},{"sa_last_death","Letzter Todesort"}});
 // RegisterItems unsubscribes itself once it completes, so items are created once even if vanilla
 // prefabs are reported again. The Harmony instance uses the plugin Id, so UnpatchSelf in
 // OnDestroy removes only these patches.
 PrefabManager.OnVanillaPrefabsAvailable+=RegisterItems;harmony=new Harmony(Id);harmony.PatchAll();StartCoroutine(RevivalEffects.LoadAudio());
 Logger.LogInfo("Soul Anchor 1.0.1 by selveRo loaded. Rescue window: "+LifeWindow.RescueSeconds+"s; revival cooldown: "+LifeWindow.RevivalCooldownSeconds+"s; synchronized server config enabled.");
}
/// <summary>
/// ApplyRuntime runs first so later steps see current synchronized values. ApplyRecipeSettings
/// returns early until the items, ObjectDB and the fermenter entry exist, so running it every frame
/// catches the first frame where they do.
/// </summary>
private void Update(){ModSettings.ApplyRuntime();RescueNetwork.EnsureRegistered();DownedSignals.EnsureRegistered();DownedSignals.Tick();ApplyRecipeSettings();}
private void OnDestroy(){PrefabManager.OnVanillaPrefabsAvailable-=RegisterItems;harmony?.UnpatchSelf();}
/// <summary>
/// The Read loop is needed because Stream.Read may return fewer bytes than requested, and a zero
/// read before the buffer is full means the resource is truncated. The 2x2 texture size is replaced
/// by LoadImage, and the sprite pivot is centred.
/// </summary>
private static Sprite Icon(string name){using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Seelenanker."+name+".png")){if(s==null)throw new InvalidOperationException("Missing embedded icon: "+name);var b=new byte[s.Length];for(int offset=0;offset<b.Length;){int read=s.Read(b,offset,b.Length-offset);if(read==0)throw new EndOfStreamException();offset+=read;}var tex=new Texture2D(2,2,TextureFormat.RGBA32,false);if(!tex.LoadImage(b))throw new InvalidOperationException("Invalid icon: "+name);tex.name="SA_"+name;tex.filterMode=FilterMode.Bilinear;return Sprite.Create(tex,new Rect(0,0,tex.width,tex.height),new Vector2(.5f,.5f));}}
/// <summary>
/// Clones a vanilla prefab and overwrites its shared data to make it a plain single-quality,
/// teleportable material with no food values and no consume effect. A failed AddItem throws, which
/// aborts the rest of RegisterItems.
/// </summary>
private static CustomItem Item(string id,string clone,ItemConfig config,int stack){var item=new CustomItem(id,clone,config);var shared=item.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
 shared.m_maxStackSize=stack;shared.m_maxQuality=1;shared.m_itemType=ItemDrop.ItemData.ItemType.Material;
 // The three ItemModels flags are true for the totem and broken totem, for the mead base, and for
 // the broken totem, respectively.
 shared.m_consumeStatusEffect=null;shared.m_food=0;shared.m_foodStamina=0;shared.m_foodEitr=0;shared.m_questItem=false;shared.m_teleportable=true;if(id==Totem||id==BrokenTotem||id==Potion||id==MeadBase)ItemModels.Apply(item.ItemPrefab,id==Totem||id==BrokenTotem,id==MeadBase,id==BrokenTotem);
 if(!ItemManager.Instance.AddItem(item))throw new InvalidOperationException("Item registration failed: "+id);return item;}
/// <summary>
/// The totem_buff icon is loaded outside the try block, so a missing icon stops registration
/// entirely. Failures in effect or UI registration are only logged.
/// </summary>
private void RegisterItems(){var totemIcon=Icon("totem_buff");try{RevivalEffects.Register(Icon("potion"),totemIcon,Icon("cooldown"));RevivalUi.Register(totemIcon);}catch(Exception ex){Log("Optional revival effect registration failed: "+ex.Message);}
 // The literal is the default recipe passed to ParseRecipe alongside the configured string.
 // ApplyRecipeSettings later rewrites the recipe from the same values.
 totemItem=Item(Totem,"TrophyGreydwarfShaman",new ItemConfig{Name="$sa_totem",Description="$sa_totem_desc",Icon=Icon("totem"),Weight=1,CraftingStation="blackforge",MinStationLevel=1,Enabled=ModSettings.TotemEnabled.Value,Amount=ModSettings.TotemCraftAmount.Value,Requirements=ModSettings.ParseRecipe(ModSettings.TotemRecipe.Value,"TrophyGreydwarfShaman:1,TrophyWolf:1,TrophyLox:1,FineWood:10")},1);
 var item=totemItem.ItemPrefab.GetComponent<ItemDrop>();item.m_itemData.m_shared.m_useDurability=true;item.m_itemData.m_shared.m_maxDurability=100;item.m_itemData.m_shared.m_canBeReparied=false;item.m_itemData.m_durability=100;
 brokenTotemItem=Item(BrokenTotem,"TrophyGreydwarfShaman",new ItemConfig{Name="$sa_broken_totem",Description="$sa_broken_totem_desc",Icon=Icon("broken_totem"),Weight=1},1);var broken=brokenTotemItem.ItemPrefab.GetComponent<ItemDrop>();broken.m_itemData.m_shared.m_useDurability=true;broken.m_itemData.m_shared.m_maxDurability=100;broken.m_itemData.m_shared.m_canBeReparied=true;broken.m_itemData.m_durability=0;
 // The potion gets no recipe, so the fermenter conversion below is its only crafted source.
 Item(Potion,"MeadHealthMedium",new ItemConfig{Name="$sa_potion",Description="$sa_potion_desc",Icon=Icon("potion"),Weight=.5f},10);
 meadItem=Item(MeadBase,"MeadBaseHealthMedium",new ItemConfig{Name="$sa_base",Description="$sa_base_desc",Icon=Icon("base"),Weight=1,CraftingStation="piece_MeadCauldron",MinStationLevel=1,Enabled=ModSettings.PotionEnabled.Value,Requirements=ModSettings.ParseRecipe(ModSettings.MeadRecipe.Value,"Honey:20,Cloudberry:20,Bloodbag:10,FreezeGland:5,Thistle:10")},10);
 fermenterConversion=new CustomItemConversion(new FermenterConversionConfig{FromItem=MeadBase,ToItem=Potion,Station="fermenter",ProducedItems=ModSettings.FermenterYield.Value});ItemManager.Instance.AddItemConversion(fermenterConversion);
 // Resetting the signature makes the next Update push the current settings into the new recipes.
 appliedRecipeSettings=null;PrefabManager.OnVanillaPrefabsAvailable-=RegisterItems;Logger.LogInfo("Registered 4 items, configurable recipes, and fermentation output of "+ModSettings.FermenterYield.Value+" potions.");}
private void ApplyRecipeSettings(){
 if(totemItem?.Recipe?.Recipe==null||meadItem?.Recipe?.Recipe==null||fermenterConversion==null||!ObjectDB.instance)return;
 // string.Join writes bools as True/False. For example, enabled anchor, disabled potion and yield
 // 3 give "True|False|<totem recipe>|<amount>|<mead recipe>|3", and changing any single value
 // changes the string.
 string signature=string.Join("|",ModSettings.TotemEnabled.Value,ModSettings.PotionEnabled.Value,ModSettings.TotemRecipe.Value,ModSettings.TotemCraftAmount.Value,ModSettings.MeadRecipe.Value,ModSettings.FermenterYield.Value);
 if(signature==appliedRecipeSettings)return;
 ApplyRecipe(totemItem.Recipe.Recipe,ModSettings.TotemEnabled.Value,ModSettings.TotemCraftAmount.Value,ModSettings.ParseRecipe(ModSettings.TotemRecipe.Value,"TrophyGreydwarfShaman:1,TrophyWolf:1,TrophyLox:1,FineWood:10"));
 // The mead base recipe always yields one item; only the anchor amount is configurable.
 ApplyRecipe(meadItem.Recipe.Recipe,ModSettings.PotionEnabled.Value,1,ModSettings.ParseRecipe(ModSettings.MeadRecipe.Value,"Honey:20,Cloudberry:20,Bloodbag:10,FreezeGland:5,Thistle:10"));
 var fermenter=PrefabManager.Instance.GetPrefab("fermenter")?.GetComponent<Fermenter>();
 if(fermenter!=null){
  // The live entry is found once by the source prefab name and then cached, because removing it
  // from the list would make it impossible to find again.
  if(runtimeFermenterConversion==null){foreach(var conversion in fermenter.m_conversion)if(conversion.m_from&&conversion.m_from.gameObject.name==MeadBase){runtimeFermenterConversion=conversion;break;}}
  // RemoveAll drops every entry with this source, including duplicates, and the cached one is
  // re-added only while the potion is enabled. For example, going from enabled to disabled removes
  // the entry, and enabling again restores the same object with the current yield.
  if(runtimeFermenterConversion!=null){runtimeFermenterConversion.m_producedItems=ModSettings.FermenterYield.Value;fermenter.m_conversion.RemoveAll(x=>x.m_from==runtimeFermenterConversion.m_from);if(ModSettings.PotionEnabled.Value)fermenter.m_conversion.Add(runtimeFermenterConversion);}
 }
 // The signature is stored only after the fermenter entry is found, so the whole step repeats each
 // frame until it is.
 if(runtimeFermenterConversion==null)return;appliedRecipeSettings=signature;
 // The method is looked up by name through reflection, and the ?. skips the call if it is not
 // found. Refreshing the known recipes lets the crafting list reflect enabled changes without
 // relogging.
 if(Player.m_localPlayer)AccessTools.Method(typeof(Player),"UpdateKnownRecipesList")?.Invoke(Player.m_localPlayer,null);Logger.LogInfo("Applied synchronized Soul Anchor recipe settings.");}
/// <summary>
/// Items that ObjectDB does not know are skipped with a warning. If none resolve, the old
/// m_resources stays in place rather than leaving the recipe with nothing to craft from.
/// </summary>
private static void ApplyRecipe(Recipe recipe,bool enabled,int amount,RequirementConfig[] configured){recipe.m_enabled=enabled;recipe.m_amount=amount;var reqs=new List<Piece.Requirement>();foreach(var r in configured){var prefab=ObjectDB.instance.GetItemPrefab(r.Item);var drop=prefab?prefab.GetComponent<ItemDrop>():null;if(!drop){Log("Unknown recipe item ignored: "+r.Item);continue;}reqs.Add(new Piece.Requirement{m_resItem=drop,m_amount=r.Amount,m_amountPerLevel=r.AmountPerLevel});}if(reqs.Count>0)recipe.m_resources=reqs.ToArray();}
internal static void GiveBrokenTotem(Player player){
 // The cloned data is stamped with the world level and durability 0 so it shows as broken. If the
 // inventory rejects it, the item is spawned one metre above the player with the same stack and
 // durability.
 var prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(BrokenTotem):null;if(!player||!prefab){Log("Broken Soul Anchor could not be created.");return;}var item=prefab.GetComponent<ItemDrop>().m_itemData.Clone();item.m_dropPrefab=prefab;item.m_stack=1;item.m_worldLevel=(byte)Game.m_worldLevel;item.m_durability=0;if(player.GetInventory().AddItem(item))return;var dropped=UnityEngine.Object.Instantiate(prefab,player.transform.position+Vector3.up,Quaternion.identity);dropped.GetComponent<ItemDrop>().m_itemData.m_stack=1;dropped.GetComponent<ItemDrop>().m_itemData.m_durability=0;
}
/// <summary>
/// Forces every broken anchor in the inventory back to durability 0, keeping it below max so the
/// repair check in TryRepairBrokenTotem still matches it.
/// </summary>
internal static void NormalizeBrokenTotems(Player player){if(!player)return;foreach(var item in player.GetInventory().GetAllItems())if(item?.m_dropPrefab&&item.m_dropPrefab.name==BrokenTotem)item.m_durability=0;}
internal static bool TryRepairBrokenTotem(){
 // Works only while the local player's current crafting station passes IsBlackForge; otherwise it
 // returns false and does nothing.
 var player=Player.m_localPlayer;var station=player?player.GetCurrentCraftingStation():null;if(!player||!IsBlackForge(station))return false;
 var broken=player.GetInventory().GetAllItems().FirstOrDefault(i=>i?.m_dropPrefab&&i.m_dropPrefab.name==BrokenTotem&&i.m_durability<i.GetMaxDurability());if(broken==null)return false;
 // One broken anchor is swapped for a fresh one, and a full inventory causes the new anchor to be
 // dropped above the player.
 player.GetInventory().RemoveItem(broken,1);var totem=ObjectDB.instance.GetItemPrefab(Totem);if(totem&&!player.GetInventory().AddItem(totem,1))UnityEngine.Object.Instantiate(totem,player.transform.position+Vector3.up,Quaternion.identity);
 // Reuses the station's own repair effect and the vanilla repaired message, with the anchor's name
 // filled in.
 station.m_repairItemDoneEffects.Create(station.transform.position,Quaternion.identity);player.Message(MessageHud.MessageType.Center,Localization.instance.Localize("$msg_repaired","$sa_totem"));return true;
}
/// <summary>
/// The name checks are prefix matches, so instantiated copies with suffixed names still match. The
/// localization token is a fallback, and a null station returns false.
/// </summary>
internal static bool IsBlackForge(CraftingStation station){return station&&(station.name.StartsWith("blackforge",StringComparison.OrdinalIgnoreCase)||station.name.StartsWith("piece_blackforge",StringComparison.OrdinalIgnoreCase)||station.m_name=="$piece_blackforge");}
internal static void Log(string text){Instance.Logger.LogWarning(text);}internal static void LogInfo(string text){Instance.Logger.LogInfo(text);}
/// <summary>
/// Only the two revival keys are formatted. With GraceSeconds 5 and cooldown 60, the English text
/// reads "Revived! Protected for 5 seconds. Revival cooldown: 60 seconds."; all other keys are
/// shown as localized.
/// </summary>
internal static void Say(Player player,string key){var text=Localization.instance.Localize(key);if(key=="$sa_rescued"||key=="$sa_totem_used")text=string.Format(text,LifeWindow.GraceSeconds,LifeWindow.RevivalCooldownSeconds);player.Message(MessageHud.MessageType.Center,text);}
}}
