/*
 * Runs an in-game storage window for one storage core. Update handles the open key, window
 * resizing and the release of storage drags. OnGUI paints the window through DrawWindow, which
 * shows a storage grid, a crafting list or an upgrade list. OpenCore resets per-session state,
 * rebuilds the network's container list and snapshots stored items into _cachedItems and
 * _storedCounts. RefreshCache repeats that snapshot at most once per second, or at once when
 * forced after a transfer. Crafting and upgrading check cached stored counts plus live player
 * counts, take materials from the player first and the network second, then refresh; recipes and
 * station levels are gathered lazily and again after each craft or upgrade.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagicStorageValheim;

/// <summary>
/// Two Unity callbacks drive it: Update for keyboard and raw mouse state, and OnGUI for
/// immediate-mode drawing and events. The static IsOpen and ActiveCore let static code, such as
/// TryAutoDepositSplitCursor, act on the open core without an instance.
/// </summary>
public sealed class StorageGui : MonoBehaviour
{
    /// <summary>
    /// Instance open flag; OpenCore and Close always set it together with the static IsOpen.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Core whose network is shown; null while closed, and OnGUI draws nothing without it.
    /// </summary>
    private StorageCore _core;
    private Vector2 _scroll;
    /// <summary>
    /// Default size, used for the initial rect and by ResetWindowLayout.
    /// </summary>
    private const float DesignWidth=860f;
    private const float DesignHeight=600f;
    /// <summary>
    /// Lower size bounds; every clamp uses Mathf.Max with these, so on a screen smaller than
    /// 645x450 the window keeps its minimum size and overflows the right or bottom edge instead.
    /// </summary>
    private const float MinWindowWidth=645f;
    private const float MinWindowHeight=450f;
    /// <summary>
    /// Set once the saved layout has been read; Close saves only after that, so a window never laid
    /// out does not write the field default over the saved config.
    /// </summary>
    private bool _layoutLoaded;
    /// <summary>
    /// Resizing and moving exclude each other; HandleWindowInteraction clears one when it sets the
    /// other.
    /// </summary>
    private bool _resizing;
    /// <summary>
    /// Moving is tracked through IMGUI MouseDrag events, while resizing is tracked in Update from
    /// raw Input, so it keeps working when the mouse leaves the window.
    /// </summary>
    private bool _movingWindow;
    /// <summary>
    /// Start positions of a move or resize; each frame applies the total offset from these, not a
    /// per-frame step, so clamping does not accumulate drift.
    /// </summary>
    private Vector2 _moveStartMouse;
    private Vector2 _moveStartPosition;
    private Vector2 _resizeStartMouse;
    private Vector2 _resizeStartSize;
    private GUIStyle _title;
    private GUIStyle _button;
    /// <summary>
    /// Cleared at the start of each storage-grid pass and set to the slot under the mouse;
    /// DrawItemDetailsPanel shows it.
    /// </summary>
    private ItemSummary _hoveredItem;
    /// <summary>
    /// With both tab flags false, the storage tab is shown.
    /// </summary>
    private bool _craftingTab;
    private bool _upgradeTab;
    private bool _helpOpen;
    private Vector2 _helpScroll;
    private Vector2 _craftScroll;
    private Vector2 _upgradeScroll;
    private Vector2 _stationTabScroll;
    /// <summary>
    /// Result of the last Deposit All; kept after the popup is closed, so a footer button can
    /// reopen it.
    /// </summary>
    private StorageNetwork.DepositAllReport _depositReport;
    private bool _depositReportOpen;
    private Vector2 _depositReportScroll;
    /// <summary>
    /// Storage drag state is copied out of the ItemSummary at press time, so the drag survives
    /// RefreshCache rebuilding _cachedItems.
    /// </summary>
    private bool _storageDragActive;
    /// <summary>
    /// True when the current press began on a storage slot; a mouse-up over the grid deposits the
    /// vanilla cursor item only when this is false.
    /// </summary>
    private bool _storageMouseStartedOnSlot;
    private string _storageDragName;
    private string _storageDragDisplayName;
    private Sprite _storageDragIcon;
    private int _storageDragCount;
    /// <summary>
    /// Whole-stack mode is only ever cleared in the shown code; game-stack mode (Shift) caps a
    /// withdrawal at one max stack.
    /// </summary>
    private bool _storageDragWholeStack;
    private bool _storageDragGameStack;
    private int _storageDragMaxStack;
    private Vector2 _storageDragStartScreen;
    /// <summary>
    /// False until CacheStationsAndRecipes runs; OpenCore resets it, so recipes are gathered on the
    /// first crafting or upgrade view of each session.
    /// </summary>
    private bool _recipesCached;
    /// <summary>
    /// Styles and textures are built lazily by EnsureValheimTheme, because GUI.skin is only
    /// available inside OnGUI.
    /// </summary>
    private GUIStyle _panelStyle;
    private GUIStyle _slotStyle;
    private GUIStyle _tabStyle;
    private GUIStyle _tabActiveStyle;
    private GUIStyle _craftReadyStyle;
    private GUIStyle _craftDisabledStyle;
    private Texture2D _panelTexture;
    private Texture2D _buttonTexture;
    private Texture2D _buttonActiveTexture;
    /// <summary>
    /// Unscaled time at which the next unforced RefreshCache may run.
    /// </summary>
    private float _nextRefresh;
    private const float RefreshInterval=1f;
    /// <summary>
    /// Set only when TryShowPlayerInventory actually opened the vanilla inventory, so Close hides
    /// only what this window opened.
    /// </summary>
    private bool _openedPlayerInventory;

    /// <summary>
    /// Shared by all three tabs; OpenCore clears it.
    /// </summary>
    private string _search="";
    /// <summary>
    /// Holds one of ItemCategories; "All" skips category filtering.
    /// </summary>
    private string _itemCategory="All";
    /// <summary>
    /// Field default only; LoadAndClampWindowLayout replaces it with the saved layout on first
    /// open.
    /// </summary>
    private Rect _window=new Rect(8f,360f,DesignWidth,DesignHeight);
    private readonly List<Recipe> _cachedRecipes=new List<Recipe>();
    /// <summary>
    /// Total stack count per shared item name (m_name) across every network container, as of the
    /// last RefreshCache.
    /// </summary>
    private readonly Dictionary<string,int> _storedCounts=new Dictionary<string,int>();
    /// <summary>
    /// Highest station level in range per StationKey; crafting readiness and tab labels read it.
    /// </summary>
    private readonly Dictionary<string,int> _stationLevels=new Dictionary<string,int>();
    /// <summary>
    /// Crafting tab labels: "All" first, then "Hand Crafting" if any hand recipe was found, then
    /// labels of the form "Name Lv. n".
    /// </summary>
    private readonly List<string> _stationFilters=new List<string>();
    private string _stationFilter="All";
    private readonly List<Container> _cachedContainers=new List<Container>();
    private readonly List<ItemSummary> _cachedItems=new List<ItemSummary>();
    /// <summary>
    /// Button order of the category row; each entry other than "All" matches a string that
    /// ItemCategory returns.
    /// </summary>
    private static readonly string[] ItemCategories={"All","Materials","Food","Weapons","Armor","Tools","Ammo","Trophies","Misc"};

    /// <summary>
    /// Static mirrors of _open and _core for code without an instance.
    /// </summary>
    internal static bool IsOpen{get;private set;}
    internal static StorageCore ActiveCore{get;private set;}

    /// <summary>
    /// Runs every frame, even while closed, so the open key is seen.
    /// </summary>
    private void Update()
    {
        // Without a local player, nothing happens: no resize, no refresh, no key handling.
        if(Player.m_localPlayer==null)return;
        if(_open)
        {
            if(_resizing)
            {
                // Input.mousePosition has a bottom-left origin, and IMGUI uses top-left, so y is
                // flipped: on a 1080 px screen, mouse y 1000 becomes 80.
                var mouse=new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y);
                if(Input.GetMouseButton(0))
                {
                    var delta=mouse-_resizeStartMouse;
                    // Maximum size lets the window reach the right or bottom screen edge from its
                    // current position, but never below the minimum; at x 1500 on a 1920 screen,
                    // maxW is max(645, 420) = 645, and ClampWindowToScreen then shifts x left to
                    // 1275.
                    float maxW=Mathf.Max(MinWindowWidth,Screen.width-_window.x);
                    float maxH=Mathf.Max(MinWindowHeight,Screen.height-_window.y);
                    _window.width=Mathf.Clamp(_resizeStartSize.x+delta.x,MinWindowWidth,maxW);
                    _window.height=Mathf.Clamp(_resizeStartSize.y+delta.y,MinWindowHeight,maxH);
                    ClampWindowToScreen();
                }
                else
                {
                    // Releasing the button ends the resize, and the layout is saved once at that
                    // point, not on every frame.
                    _resizing=false;
                    ClampWindowToScreen();
                    SaveWindowLayout();
                }
            }
            // A press on a storage slot ends at mouse-up. It withdraws to the player if the mouse
            // moved under 8 px (a click) or was released outside the window. A drag that ends
            // elsewhere inside the window withdraws nothing, and the drag state is cleared either
            // way.
            if(_storageDragActive&&Input.GetMouseButtonUp(0))
            {
                var release=new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y);
                float distance=Vector2.Distance(release,_storageDragStartScreen);
                bool outside=!_window.Contains(release);
                if(distance<8f||outside)FinishStorageDragToPlayer();
                ClearStorageDrag();
            }
            // Cursor is freed again on every frame while the window is open.
            Cursor.visible=true;
            Cursor.lockState=CursorLockMode.None;
            // Throttled refresh; RefreshCache checks the same time itself, so this call only
            // avoids entering it early.
            if(Time.unscaledTime>=_nextRefresh)RefreshCache(false,null);
            // Escape, or the same key that opened the window, closes it.
            if(Input.GetKeyDown(KeyCode.Escape)||MagicStoragePlugin.OpenButtonDown())Close();
        }
        else
        {
            // While closed, the open key is ignored when the console is visible or chat has focus,
            // so typing there does not open the window.
            if(Console.IsVisible()||Chat.instance!=null&&Chat.instance.HasFocus())return;
            if(MagicStoragePlugin.OpenButtonDown())TryOpen();
        }
    }

    /// <summary>
    /// Order of precedence: Shift links the first carried remote; otherwise a linked first remote
    /// opens its network from anywhere; otherwise a recently hovered core in reach opens; otherwise
    /// a 6 m raycast along the player's view picks the core.
    /// </summary>
    private void TryOpen()
    {
        var player=Player.m_localPlayer;
        if(player==null)return;
        var inv=player.GetInventory();
        // Only the first inventory item that IsRemote accepts is considered; remote is null when
        // the inventory is null or holds none.
        var remote=inv?.GetAllItems().FirstOrDefault(x=>WirelessRemoteSystem.IsRemote(x));
        bool shift=Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift);
        if(shift)
        {
            if(remote==null)
            {
                MagicStoragePlugin.Log.LogWarning("v1.4.7 remote link: Shift + Open Magic Storage detected, but no Wireless Storage Remote was found in player inventory.");
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,"Carry a Wireless Storage Remote, look at a Storage Core, then press Shift + Open Magic Storage.");
            }
            else WirelessRemoteSystem.TryLinkFromOpenKey(remote);
            // A Shift press only tries to link, even when it fails, and never opens a core
            // directly.
            return;
        }
        // An unlinked first remote is ignored here, and the hover and raycast paths are tried
        // next.
        var linked=remote!=null&&WirelessRemoteSystem.IsLinked(remote)?remote:null;
        if(linked!=null){WirelessRemoteSystem.OpenLinkedFromKey(linked);return;}
        if(StorageCoreHoverState.TryGetRecent(out var hovered)&&IsCoreWithinInteractReach(player,hovered)){OpenCore(hovered);return;}
        var ray=new Ray(player.GetEyePoint(),player.GetLookDir());
        // The 6 m ray covers the largest reach allowed below; the hit is still checked by
        // IsCoreWithinInteractReach.
        if(!Physics.Raycast(ray,out var hit,6f))return;
        // GetComponentInParent lets a hit on any child collider of the core's object count.
        var core=hit.collider.GetComponentInParent<StorageCore>();
        if(core!=null&&IsCoreWithinInteractReach(player,core))OpenCore(core);
    }

    /// <summary>
    /// Reach comes from the player's private m_maxInteractDistance through reflection; the default
    /// is 5 if the field is missing or conversion throws. It is then clamped to 3..6. Distance is
    /// measured from the eye to the nearest point on any enabled collider, so a large piece counts
    /// when its edge is close: a centre 5.5 m away with a surface 4 m away is within reach 5.
    /// </summary>
    internal static bool IsCoreWithinInteractReach(Player player,StorageCore core)
    {
        if(player==null||core==null)return false;
        float reach=5f;
        try
        {
            var field=AccessTools.Field(typeof(Player),"m_maxInteractDistance");
            if(field!=null)reach=Convert.ToSingle(field.GetValue(player));
        }catch{}
        reach=Mathf.Clamp(reach,3f,6f);
        var colliders=core.GetComponentsInChildren<Collider>();
        // With no colliders at all, the distance to the core's transform position is used.
        if(colliders==null||colliders.Length==0)return Vector3.Distance(player.GetEyePoint(),core.transform.position)<=reach;
        var eye=player.GetEyePoint();
        // If every collider is null or disabled, nearest stays at MaxValue and the core is out of
        // reach.
        float nearest=float.MaxValue;
        foreach(var col in colliders)
        {
            if(col==null||!col.enabled)continue;
            float d=Vector3.Distance(eye,col.ClosestPoint(eye));
            if(d<nearest)nearest=d;
        }
        return nearest<=reach;
    }

    /// <summary>
    /// Order matters: an open window is closed first, so its layout is saved and its input block
    /// released before the new session state is set.
    /// </summary>
    internal void OpenCore(StorageCore core)
    {
        if(core==null||Player.m_localPlayer==null)return;
        if(_open)Close();
        _core=core;
        ActiveCore=core;
        _open=true;
        IsOpen=true;
        _search="";
        _scroll=Vector2.zero;
        _craftScroll=Vector2.zero;
        _upgradeScroll=Vector2.zero;
        _stationTabScroll=Vector2.zero;
        _depositReport=null;
        _depositReportOpen=false;
        _depositReportScroll=Vector2.zero;
        // The saved config is read only on the first open; later opens reuse _window and only
        // re-clamp it to the current screen size.
        LoadAndClampWindowLayout();
        // Gameplay input stays blocked through Jotunn's GUIManager until Close releases it.
        GUIManager.BlockInput(true);
        Cursor.visible=true;
        Cursor.lockState=CursorLockMode.None;
        // Clearing caches and zeroing _nextRefresh makes this open start from fresh data; recipes
        // are gathered later, when a crafting or upgrade tab first needs them.
        _recipesCached=false;
        _cachedContainers.Clear();
        _cachedItems.Clear();
        _storedCounts.Clear();
        _nextRefresh=0f;
        // The containers found by RefreshOnOpen are passed on, so RefreshCache does not search the
        // network a second time.
        var discovered=StorageNetwork.RefreshOnOpen(core);
        RefreshCache(true,discovered);
        // Opens the vanilla inventory next to this window, so player items can be dragged onto the
        // grid.
        TryShowPlayerInventory();
        // One-time hint: the flag is written and saved before the message shows, so it appears
        // once per PlayerPrefs store.
        if(PlayerPrefs.GetInt("MagicStorageValheim.TutorialHintSeen",0)==0)
        {
            PlayerPrefs.SetInt("MagicStorageValheim.TutorialHintSeen",1);
            PlayerPrefs.Save();
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,"Magic Storage — "+MSLoc.T("tutorial_title")+"  (? "+MSLoc.T("tutorial_button")+")");
        }
        MagicStoragePlugin.Log.LogInfo("v1.4.9 UI: opened Core/remote; storage network rebuilt and validated.");
    }

    /// <summary>
    /// Opens the game's inventory screen through reflection. It prefers the exact
    /// Show(Container,int) overload, called with no container and 0. Otherwise it uses the first
    /// instance Show method whose first parameter is a Container, filling the rest with declared
    /// defaults, 0 for int or null. Exceptions are only logged.
    /// </summary>
    private void TryShowPlayerInventory()
    {
        try
        {
            var gui=InventoryGui.instance;
            if(gui==null)return;
            var show=AccessTools.Method(typeof(InventoryGui),"Show",new[]{typeof(Container),typeof(int)});
            if(show!=null)
            {
                show.Invoke(gui,new object[]{null,0});
                _openedPlayerInventory=true;
                MagicStoragePlugin.Log.LogInfo("v1.1.2: opened vanilla player inventory with InventoryGui.Show(Container,int).");
                return;
            }
            foreach(var method in typeof(InventoryGui).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic))
            {
                if(method.Name!="Show")continue;
                var parameters=method.GetParameters();
                if(parameters.Length==0||parameters[0].ParameterType!=typeof(Container))continue;
                var args=new object[parameters.Length];
                args[0]=null;
                // Per parameter: its declared default if it has one, else 0 for an int, else null.
                for(int i=1;i<parameters.Length;i++)args[i]=parameters[i].HasDefaultValue?parameters[i].DefaultValue:parameters[i].ParameterType==typeof(int)?(object)0:null;
                method.Invoke(gui,args);
                _openedPlayerInventory=true;
                MagicStoragePlugin.Log.LogInfo($"v1.1.2: opened vanilla inventory using compatible {method}.");
                return;
            }
            MagicStoragePlugin.Log.LogWarning("v1.1.2: no compatible InventoryGui.Show(Container,...) overload found.");
        }
        catch(Exception ex)
        {
            MagicStoragePlugin.Log.LogWarning("Could not auto-open player inventory: "+ex.Message);
        }
    }

    /// <summary>
    /// Saves the layout while _window is still current, then clears session state and the pending
    /// drag, so no withdrawal fires after closing.
    /// </summary>
    private void Close()
    {
        if(_layoutLoaded)SaveWindowLayout();
        _open=false;
        IsOpen=false;
        ActiveCore=null;
        _core=null;
        _cachedContainers.Clear();
        _cachedItems.Clear();
        ClearStorageDrag();
        _storageMouseStartedOnSlot=false;
        if(_openedPlayerInventory)
        {
            // Hide is looked up by reflection, and any failure is ignored; the flag is reset
            // regardless.
            try{AccessTools.Method(typeof(InventoryGui),"Hide",Type.EmptyTypes)?.Invoke(InventoryGui.instance,null);}catch{}
            _openedPlayerInventory=false;
        }
        GUIManager.BlockInput(false);
        // The cursor is re-locked only when a player exists, so it stays free without one.
        if(Player.m_localPlayer!=null)
        {
            Cursor.visible=false;
            Cursor.lockState=CursorLockMode.Locked;
        }
        MagicStoragePlugin.Log.LogInfo("v0.1.38 UI: closed; Jotunn gameplay input block released.");
    }

    /// <summary>
    /// Unless forced, runs at most once per RefreshInterval of unscaled time, which keeps ticking
    /// while game time is scaled. It groups every stored item by shared name into a count, the
    /// first icon found and a clone of the first item as a sample. It then rebuilds _storedCounts
    /// and the sorted _cachedItems list.
    /// </summary>
    private void RefreshCache(bool force=false,List<Container> alreadyDiscovered=null)
    {
        if(!_open||_core==null)return;
        if(!force&&Time.unscaledTime<_nextRefresh)return;
        _nextRefresh=Time.unscaledTime+RefreshInterval;
        _cachedContainers.Clear();
        // alreadyDiscovered is only supplied on the opening pass; otherwise the network is
        // searched again.
        _cachedContainers.AddRange(alreadyDiscovered??StorageNetwork.FindUnits(_core));
        _cachedItems.Clear();
        var counts=new Dictionary<string,int>();
        var icons=new Dictionary<string,Sprite>();
        var samples=new Dictionary<string,ItemDrop.ItemData>();
        foreach(var container in _cachedContainers)
        {
            if(container==null||container.GetInventory()==null)continue;
            foreach(var item in container.GetInventory().GetAllItems())
            {
                if(item?.m_shared==null)continue;
                string name=item.m_shared.m_name;
                // Stacks of the same shared name are summed across containers and slots: stacks of
                // 20 and 30 give 50.
                counts[name]=counts.TryGetValue(name,out int existing)?existing+item.m_stack:item.m_stack;
                if(!icons.ContainsKey(name)&&item.GetIcon()!=null)icons[name]=item.GetIcon();
                // Only the first item met per name becomes the Sample, so items sharing a name but
                // differing in quality show that first item's tooltip and category.
                if(!samples.ContainsKey(name))samples[name]=item.Clone();
            }
        }
        _storedCounts.Clear();
        foreach(var kv in counts)_storedCounts[kv.Key]=kv.Value;
        foreach(var kv in counts)
        {
            string display=Localization.instance!=null?Localization.instance.Localize(kv.Key):kv.Key;
            // If localization yields blank or the key unchanged, a "$item_" key falls back to its
            // rest with underscores as spaces, so "$item_wood_log" becomes "wood log"; any other
            // key stays as is.
            if(string.IsNullOrWhiteSpace(display)||display==kv.Key)display=kv.Key.StartsWith("$item_")?kv.Key.Substring(6).Replace("_"," "):kv.Key;
            _cachedItems.Add(new ItemSummary{Name=kv.Key,DisplayName=display,Count=kv.Value,Icon=icons.TryGetValue(kv.Key,out var icon)?icon:null,Sample=samples.TryGetValue(kv.Key,out var sample)?sample:null});
        }
        // Sorted case-insensitively by the text the player sees, not by key.
        _cachedItems.Sort((a,b)=>string.Compare(a.DisplayName,b.DisplayName,StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Food value is tested before item type, so an item with any food value is Food even if its
    /// type is Material. Types are compared by enum name, and any type not listed, or a null item,
    /// falls to Misc.
    /// </summary>
    private static string ItemCategory(ItemDrop.ItemData item)
    {
        if(item?.m_shared==null)return"Misc";
        if(item.m_shared.m_food>0f)return"Food";
        switch(item.m_shared.m_itemType.ToString())
        {
            case "Material":return"Materials";
            case "Ammo":
            case "AmmoNonEquipable":return"Ammo";
            case "Trophy":return"Trophies";
            case "Tool":return"Tools";
            case "Helmet":
            case "Chest":
            case "Legs":
            case "Shoulder":return"Armor";
            case "OneHandedWeapon":
            case "TwoHandedWeapon":
            case "TwoHandedWeaponLeft":
            case "Bow":
            case "Shield":
            case "Torch":return"Weapons";
        }
        return"Misc";
    }

    private bool MatchesItemCategory(ItemSummary item)
    {
        // An item without a Sample maps to Misc, so it appears only under All and Misc.
        return _itemCategory=="All"||string.Equals(ItemCategory(item?.Sample),_itemCategory,StringComparison.Ordinal);
    }

    private Texture2D MakeTexture(Color color)
    {
        // A 2x2 texture of one colour; Apply uploads the pixels, and Clamp stops edge bleeding
        // when it is stretched.
        var texture=new Texture2D(2,2,TextureFormat.RGBA32,false);
        texture.SetPixels(new[]{color,color,color,color});
        texture.Apply();
        texture.wrapMode=TextureWrapMode.Clamp;
        return texture;
    }

    private void EnsureValheimTheme()
    {
        // _panelStyle acts as the built-once marker for the whole theme.
        if(_panelStyle!=null)return;
        _panelTexture=MakeTexture(new Color(.1f,.075f,.045f,.92f));
        _buttonTexture=MakeTexture(new Color(.22f,.145f,.075f,.98f));
        _buttonActiveTexture=MakeTexture(new Color(.38f,.245f,.105f,1f));
        _title=new GUIStyle(GUI.skin.label){fontSize=25,fontStyle=FontStyle.Bold};
        _title.normal.textColor=new Color(.93f,.79f,.52f);
        _button=new GUIStyle(GUI.skin.button){fontSize=15,fontStyle=FontStyle.Bold};
        _button.normal.background=_buttonTexture;
        _button.hover.background=_buttonActiveTexture;
        _button.normal.textColor=new Color(.92f,.84f,.68f);
        _panelStyle=new GUIStyle(GUI.skin.box);
        _panelStyle.normal.background=_panelTexture;
        _panelStyle.normal.textColor=new Color(.9f,.82f,.68f);
        // Slot and tab styles copy _button, so they share its textures and colours; the active tab
        // differs only by its brighter normal background.
        _slotStyle=new GUIStyle(_button);
        _slotStyle.fontSize=13;
        _tabStyle=new GUIStyle(_button);
        _tabActiveStyle=new GUIStyle(_button);
        _tabActiveStyle.normal.background=_buttonActiveTexture;
        // Craft button styles start from the default skin button; the disabled one sets grey in
        // every state, so it never lights up on hover.
        _craftReadyStyle=new GUIStyle(GUI.skin.button){fontSize=17,fontStyle=FontStyle.Bold};
        _craftReadyStyle.normal.textColor=new Color(1f,.66f,.25f,1f);
        _craftReadyStyle.hover.textColor=new Color(1f,.76f,.36f,1f);
        _craftReadyStyle.active.textColor=new Color(1f,.72f,.3f,1f);
        _craftReadyStyle.focused.textColor=_craftReadyStyle.normal.textColor;
        _craftDisabledStyle=new GUIStyle(GUI.skin.button){fontSize=17,fontStyle=FontStyle.Bold};
        var grey=new Color(.62f,.62f,.62f,1f);
        _craftDisabledStyle.normal.textColor=grey;
        _craftDisabledStyle.hover.textColor=grey;
        _craftDisabledStyle.active.textColor=grey;
        _craftDisabledStyle.focused.textColor=grey;
    }

    /// <summary>
    /// On the first call, it reads the saved size, clamped between the minimum and the screen size
    /// less 16 px, and the saved position. A negative saved Y places the window at 34% of screen
    /// height, at least 8 px from the top and 8 px above the bottom: on a 1080 px screen with
    /// height 600 that gives 367.2, inside 8..472.
    /// </summary>
    private void LoadAndClampWindowLayout()
    {
        if(!_layoutLoaded)
        {
            float width=Mathf.Clamp(MagicStoragePlugin.WindowWidth.Value,MinWindowWidth,Mathf.Max(MinWindowWidth,Screen.width-16f));
            float height=Mathf.Clamp(MagicStoragePlugin.WindowHeight.Value,MinWindowHeight,Mathf.Max(MinWindowHeight,Screen.height-16f));
            float x=MagicStoragePlugin.WindowX.Value;
            float y=MagicStoragePlugin.WindowY.Value;
            if(y<0f)y=Mathf.Clamp(Screen.height*.34f,8f,Mathf.Max(8f,Screen.height-height-8f));
            _window=new Rect(x,y,width,height);
            _layoutLoaded=true;
        }
        // Runs on every open, so a layout saved at a larger resolution still fits the current
        // screen.
        ClampWindowToScreen();
    }

    /// <summary>
    /// Size is clamped before position, so the position limit uses the final size: on a 1280x720
    /// screen, a 860x600 window at x 600 moves to x 420. The Mathf.Max bounds keep x and y at 0 or
    /// more even when the window is wider than the screen.
    /// </summary>
    private void ClampWindowToScreen()
    {
        _window.width=Mathf.Clamp(_window.width,MinWindowWidth,Mathf.Max(MinWindowWidth,Screen.width-16f));
        _window.height=Mathf.Clamp(_window.height,MinWindowHeight,Mathf.Max(MinWindowHeight,Screen.height-16f));
        _window.x=Mathf.Clamp(_window.x,0f,Mathf.Max(0f,Screen.width-_window.width));
        _window.y=Mathf.Clamp(_window.y,0f,Mathf.Max(0f,Screen.height-_window.height));
    }

    /// <summary>
    /// Writes the four config entries; nothing here forces a save to disk.
    /// </summary>
    private void SaveWindowLayout()
    {
        MagicStoragePlugin.WindowX.Value=_window.x;
        MagicStoragePlugin.WindowY.Value=_window.y;
        MagicStoragePlugin.WindowWidth.Value=_window.width;
        MagicStoragePlugin.WindowHeight.Value=_window.height;
    }

    /// <summary>
    /// Restores the design size, left edge x 8 and the same 34% height rule used for a first
    /// launch, then saves.
    /// </summary>
    private void ResetWindowLayout()
    {
        _window.width=Mathf.Clamp(DesignWidth,MinWindowWidth,Mathf.Max(MinWindowWidth,Screen.width-16f));
        _window.height=Mathf.Clamp(DesignHeight,MinWindowHeight,Mathf.Max(MinWindowHeight,Screen.height-16f));
        _window.x=8f;
        _window.y=Mathf.Clamp(Screen.height*.34f,8f,Mathf.Max(8f,Screen.height-_window.height-8f));
        ClampWindowToScreen();
        SaveWindowLayout();
    }

    /// <summary>
    /// Called first in DrawWindow, so positions are window-local. The resize handle sits 22 px in
    /// from the bottom-right corner. The drag bar is the top 46 px, less the right 126 px that hold
    /// the help button. Resize is checked first, and a claimed press is consumed so controls
    /// beneath do not react.
    /// </summary>
    private void HandleWindowInteraction()
    {
        var e=Event.current;
        var resizeHandle=new Rect(_window.width-22f,_window.height-22f,16f,16f);
        var dragBar=new Rect(0f,0f,Mathf.Max(0f,_window.width-126f),46f);
        GUI.Box(resizeHandle,"↘",_button);
        if(e.type==EventType.MouseDown&&e.button==0)
        {
            if(resizeHandle.Contains(e.mousePosition))
            {
                _resizing=true;
                _movingWindow=false;
                // Resize start is stored in screen coordinates, because Update compares it with
                // the flipped Input.mousePosition, not with IMGUI events.
                _resizeStartMouse=GUIUtility.GUIToScreenPoint(e.mousePosition);
                _resizeStartSize=new Vector2(_window.width,_window.height);
                e.Use();
                return;
            }
            if(dragBar.Contains(e.mousePosition))
            {
                _movingWindow=true;
                _resizing=false;
                // Move math uses screen coordinates because window-local mouse positions shift as
                // the window itself moves.
                _moveStartMouse=GUIUtility.GUIToScreenPoint(e.mousePosition);
                _moveStartPosition=new Vector2(_window.x,_window.y);
                e.Use();
                return;
            }
        }
        if(_movingWindow&&e.type==EventType.MouseDrag)
        {
            var mouse=GUIUtility.GUIToScreenPoint(e.mousePosition);
            var delta=mouse-_moveStartMouse;
            _window.x=_moveStartPosition.x+delta.x;
            _window.y=_moveStartPosition.y+delta.y;
            ClampWindowToScreen();
            e.Use();
        }
        else if(_movingWindow&&e.type==EventType.MouseUp)
        {
            _movingWindow=false;
            ClampWindowToScreen();
            SaveWindowLayout();
            e.Use();
        }
    }

    /// <summary>
    /// Swaps the skin's window style to the panel style only around GUI.Window and restores it
    /// afterward, so other IMGUI windows keep their look.
    /// </summary>
    private void OnGUI()
    {
        if(!_open||_core==null||Player.m_localPlayer==null)return;
        Cursor.visible=true;
        Cursor.lockState=CursorLockMode.None;
        EnsureValheimTheme();
        var previousWindowStyle=GUI.skin.window;
        GUI.skin.window=_panelStyle;
        var before=_window;
        _window=GUI.Window(39173,_window,DrawWindow,"");
        ClampWindowToScreen();
        GUI.skin.window=previousWindowStyle;
        // Saves after a position change over 0.1 px; during a resize, saving waits for Update to
        // see the button released.
        if(!_resizing&&(Mathf.Abs(before.x-_window.x)>.1f||Mathf.Abs(before.y-_window.y)>.1f))SaveWindowLayout();
        // Drawn after and outside the window, in screen GUI coordinates, so the ghost follows the
        // mouse across the whole screen.
        DrawStorageDragGhost();
    }

    /// <summary>
    /// Shows the hovered item's localized game tooltip; if building it throws, it falls back to the
    /// description plus weight with one decimal. The stored count is appended in both cases, and
    /// the name is bolded through rich text. With no hovered item, a help line is shown.
    /// </summary>
    private void DrawItemDetailsPanel(ItemSummary item,Rect panel)
    {
        GUI.Box(panel,MSLoc.T("item_details"),_panelStyle);
        float pad=15f;Rect body=new Rect(panel.x+pad,panel.y+30f,Mathf.Max(80,panel.width-pad*2f),Mathf.Max(60,panel.height-40f));
        if(item?.Sample?.m_shared==null){GUI.Label(body,MSLoc.T("hover_item_help"));return;}
        string text;
        try{text=item.Sample.GetTooltip(-1);if(Localization.instance!=null)text=Localization.instance.Localize(text);}
        catch{string raw=(item.Sample.m_shared.m_description??"");if(Localization.instance!=null)raw=Localization.instance.Localize(raw);
            text=raw+string.Format("\n\n{0}: {1:0.0}",MSLoc.T("weight"),item.Sample.m_shared.m_weight);}
        text+=string.Format("\n\n{0}: {1}",MSLoc.T("stored"),item.Count);
        var style=new GUIStyle(GUI.skin.label){richText=true,wordWrap=true,alignment=TextAnchor.UpperLeft};
        GUI.Label(body,"<b>"+item.DisplayName+"</b>\n"+text,style);
    }

    private string StationKey(CraftingStation station)
    {
        // A name like "Bench(Clone)" becomes "Bench"; a null station gives an empty key.
        if(station==null)return"";
        // Use the prefab name rather than the localizable m_name so each
        // station family gets its own tab.
        return station.gameObject.name.Replace("(Clone)","");
    }

    /// <summary>
    /// Result is never below 1. It tries GetLevel(true) first, then a reflected GetLevel, and
    /// returns 1 if both fail.
    /// </summary>
    private int EffectiveStationLevel(CraftingStation station)
    {
        if(station==null)return 0;
        try{return Math.Max(1,station.GetLevel(true));}catch{}
        try
        {
            var getLevel=AccessTools.Method(typeof(CraftingStation),"GetLevel");
            return Math.Max(1,Convert.ToInt32(getLevel?.Invoke(station,null)??1));
        }catch{return 1;}
    }

    private string StationTabLabel(CraftingStation station)
    {
        if(station==null)return"";
        string name=Localization.instance!=null?Localization.instance.Localize(station.m_name):station.m_name;
        string key=StationKey(station);
        // The cached level is the highest for the key, so every station of one kind shares one
        // label, such as "Name Lv. 2"; the live level is queried only when the key is not cached.
        int lvl=_stationLevels.TryGetValue(key,out var cached)?cached:EffectiveStationLevel(station);
        return $"{name} Lv. {Math.Max(1,lvl)}";
    }

    /// <summary>
    /// A recipe counts as known if the player's known set holds either the result's shared name or
    /// the recipe item's prefab name. It prefers the private m_knownRecipes collection and falls
    /// back to an IsRecipeKnown(string) method. A failure is logged and counts as unknown.
    /// </summary>
    private bool PlayerKnowsRecipe(Recipe recipe)
    {
        var player=Player.m_localPlayer;
        if(player==null||recipe?.m_item?.m_itemData?.m_shared==null)return false;
        string name=recipe.m_item.m_itemData.m_shared.m_name;
        string prefabName=recipe.m_item.name;
        try
        {
            var knownField=AccessTools.Field(typeof(Player),"m_knownRecipes");
            var known=knownField?.GetValue(player) as ICollection<string>;
            if(known!=null)return known.Contains(name)||known.Contains(prefabName);
            var method=AccessTools.Method(typeof(Player),"IsRecipeKnown",new[]{typeof(string)});
            if(method!=null)return(bool)method.Invoke(player,new object[]{name})||(bool)method.Invoke(player,new object[]{prefabName});
        }
        catch(Exception ex)
        {
            MagicStoragePlugin.Log.LogWarning("Recipe knowledge check failed for "+prefabName+": "+ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Known materials come from the private m_knownMaterial collection; if it is missing, the
    /// check fails. A recipe with no active requirements passes.
    /// </summary>
    private bool PlayerHasDiscoveredRecipeMaterials(Recipe recipe)
    {
        var player=Player.m_localPlayer;
        if(player==null||recipe==null)return false;
        // Every listed ingredient must be a known material.
        try
        {
            var knownField=AccessTools.Field(typeof(Player),"m_knownMaterial");
            var known=knownField?.GetValue(player) as ICollection<string>;if(known==null)return false;
            foreach(var req in ActiveCraftRequirements(recipe))
            {
                var shared=req?.m_resItem?.m_itemData?.m_shared;
                if(shared==null)continue;
                string name=shared.m_name;
                string prefab=req.m_resItem.name;
                if(!known.Contains(name)&&!known.Contains(prefab))return false;
            }
            return true;
        }catch(Exception ex){MagicStoragePlugin.Log.LogWarning("Recipe material-knowledge check failed: "+ex.Message);return false;}
    }

    /// <summary>
    /// Rebuilds _stationLevels, _stationFilters and _cachedRecipes from scratch. It first runs the
    /// game's own GetAvailableRecipes with no station and then with each nearby station kind. It
    /// then adds known ObjectDB recipes whose station is in range at a high enough level.
    /// Duplicates are dropped by recipe reference.
    /// </summary>
    private void CacheStationsAndRecipes()
    {
        _stationLevels.Clear();
        // "All" is always the first tab.
        _stationFilters.Clear();_stationFilters.Add("All");
        _cachedRecipes.Clear();
        var player=Player.m_localPlayer;
        if(_core==null||player==null)return;

        // Asks the player to update its known-recipe list before querying; a failure is only
        // logged.
        try{AccessTools.Method(typeof(Player),"UpdateKnownRecipesList")?.Invoke(player,null);}catch(Exception ex){MagicStoragePlugin.Log.LogWarning("v1.1.2: could not refresh known recipes: "+ex.Message);}

        var rawStations=new List<CraftingStation>();
        foreach(var st in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
        {
            // Range is measured from the core, not from the player, using the configured network
            // radius.
            if(st==null||Vector3.Distance(_core.transform.position,st.transform.position)>MagicStoragePlugin.NetworkRadius.Value)continue;
            rawStations.Add(st);
            string key=StationKey(st);
            int lvl=1; try{lvl=EffectiveStationLevel(st);}catch{}
            // Keeps the highest level per key: stations of one kind at levels 1 and 3 record 3.
            if(!_stationLevels.TryGetValue(key,out int prev)||lvl>prev)_stationLevels[key]=lvl;
        }
        // One representative per station key: the one with the highest level.
        var stations=rawStations
            .GroupBy(StationKey)
            .Select(g=>g.OrderByDescending(station=>{try{return EffectiveStationLevel(station);}catch{return 1;}}).First())
            .ToList();

        int accepted=0;
        // Both methods are reflected; GetAvailableRecipes takes its list by ref, which
        // MakeByRefType expresses.
        var setStation=AccessTools.Method(typeof(Player),"SetCraftingStation",new[]{typeof(CraftingStation)});
        var getRecipes=AccessTools.Method(typeof(Player),"GetAvailableRecipes",new[]{typeof(List<Recipe>).MakeByRefType()});
        CraftingStation original=null;
        // The player's current station is restored in each query's finally, so these probes leave
        // the player's station unchanged.
        try{original=player.GetCurrentCraftingStation();}catch{}
        // A recipe returned by more than one query is added only once.
        HashSet<Recipe> seenCachedRecipes=new HashSet<Recipe>();

        // Ask vanilla for the available recipes, first without a station (hand
        // crafting), then once per nearby station; the original station is restored each time.
        if(setStation!=null&&getRecipes!=null)
        {
            try
            {
                setStation.Invoke(player,new object[]{null});
                var vanillaRecipes=new List<Recipe>();
                object[] args={vanillaRecipes};
                getRecipes.Invoke(player,args);
                // A ref argument is written back into args[0], so the result is read from there,
                // with the passed list as fallback.
                var vanillaResult=args[0] as List<Recipe> ?? vanillaRecipes;
                int vanillaAccepted=0;
                foreach(var recipe in vanillaResult)
                {
                    if(recipe?.m_item?.m_itemData?.m_shared==null||!recipe.m_enabled)continue;
                    // The hand pass accepts only station-less recipes, and the "Hand Crafting" tab
                    // is added only when at least one was accepted.
                    if(recipe.m_craftingStation!=null)continue;
                    if(!seenCachedRecipes.Add(recipe))continue;
                    _cachedRecipes.Add(recipe);accepted++;vanillaAccepted++;
                }
                if(vanillaAccepted>0 && !_stationFilters.Contains("Hand Crafting"))_stationFilters.Add("Hand Crafting");
                MagicStoragePlugin.Log.LogInfo($"v0.1.38 hand crafting: vanilla returned {vanillaResult.Count} recipe(s), accepted {vanillaAccepted}.");
            }
            catch(Exception ex)
            {
                MagicStoragePlugin.Log.LogWarning("v1.1.2: vanilla hand-crafting recipe query failed: "+ex.GetBaseException().Message);
            }
            finally{try{setStation.Invoke(player,new object[]{original});}catch{}}
            foreach(var st in stations)
            {
                try
                {
                    setStation.Invoke(player,new object[]{st});
                    var vanillaRecipes=new List<Recipe>();
                    object[] args={vanillaRecipes};
                    getRecipes.Invoke(player,args);
                    var vanillaResult=args[0] as List<Recipe> ?? vanillaRecipes;
                    int queried=0,vanillaAccepted=0;
                    string stName=st.m_name ?? "";
                    foreach(var recipe in vanillaResult)
                    {
                        queried++;
                        if(recipe?.m_item?.m_itemData?.m_shared==null||!recipe.m_enabled)continue;
                        // The station pass accepts only recipes that need a station, and files
                        // each under its own station's label, not the probed station's.
                        if(recipe.m_craftingStation==null)continue;
                        if(!seenCachedRecipes.Add(recipe))continue;
                        _cachedRecipes.Add(recipe);accepted++;vanillaAccepted++;
                        string tab=StationTabLabel(recipe.m_craftingStation);
                        if(!_stationFilters.Contains(tab))_stationFilters.Add(tab);
                        string loc=Localization.instance!=null?Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name):recipe.m_item.m_itemData.m_shared.m_name;
                        // For a recipe whose localized name is "Hoe", logs every resource with its
                        // upgrader flag and then only the active requirements.
                        if(string.Equals(loc,"Hoe",StringComparison.OrdinalIgnoreCase))
                        {
                            string raw=string.Join(", ",recipe.m_resources.Where(r=>r?.m_resItem?.m_itemData?.m_shared!=null).Select(r=>{string rn=r.m_resItem.m_itemData.m_shared.m_name;if(Localization.instance!=null)rn=Localization.instance.Localize(rn);return $"{rn} x{CraftRequirementAmount(r)} (upgrader={r.m_upgraderResource})";}));
                            string active=string.Join(", ",ActiveCraftRequirements(recipe).Select(r=>{string rn=r.m_resItem.m_itemData.m_shared.m_name;if(Localization.instance!=null)rn=Localization.instance.Localize(rn);return $"{rn} x{CraftRequirementAmount(r)}";}));
                            MagicStoragePlugin.Log.LogInfo("v0.1.38 Hoe raw requirements: "+raw);
                            MagicStoragePlugin.Log.LogInfo("v0.1.38 Hoe active Workbench requirements: "+active);
                        }
                    }
                    MagicStoragePlugin.Log.LogInfo($"v0.1.38 station '{stName}': vanilla returned {queried} recipe(s), accepted {vanillaAccepted}.");
                }
                catch(Exception ex)
                {
                    // A failed query for one station is logged, and the remaining stations are
                    // still queried.
                    MagicStoragePlugin.Log.LogWarning("v1.1.2: vanilla recipe query failed for station '"+st?.m_name+"': "+ex.GetBaseException().Message);
                }
                finally{try{setStation.Invoke(player,new object[]{original});}catch{}}
            }
        }
        else
        {
            MagicStoragePlugin.Log.LogWarning("v1.1.2: SetCraftingStation or GetAvailableRecipes(ref List<Recipe>) was unavailable; using v21-compatible fallback.");
        }

        // Add known ObjectDB recipes whose station is in range at a sufficient level.
        var acceptedRecipes=new HashSet<Recipe>(_cachedRecipes);
        // Station recipes from here appear even when the reflection pass was skipped; hand recipes
        // are not added by this pass.
        int addedFromObjectDB=0;
        if(ObjectDB.instance?.m_recipes!=null)
        {
            foreach(var recipe in ObjectDB.instance.m_recipes)
            {
                if(recipe?.m_item?.m_itemData?.m_shared==null||!recipe.m_enabled)continue;
                if(recipe.m_craftingStation==null)continue;
                string key=StationKey(recipe.m_craftingStation);
                // A minimum level of 0 counts as 1; a recipe needing level 3 is skipped when the
                // cached level is 2.
                if(!_stationLevels.TryGetValue(key,out int curLvl)||curLvl<Math.Max(1,recipe.m_minStationLevel))continue;
                if(!PlayerKnowsRecipe(recipe))continue;
                if(!acceptedRecipes.Add(recipe))continue;
                _cachedRecipes.Add(recipe);addedFromObjectDB++;
                string tab=StationTabLabel(recipe.m_craftingStation);
                if(!_stationFilters.Contains(tab))_stationFilters.Add(tab);
            }
        }
        if(addedFromObjectDB>0)MagicStoragePlugin.Log.LogInfo($"v1.1.6 crafting: added {addedFromObjectDB} canonical ObjectDB recipe(s) using detected station levels.");
        // A selected tab that no longer exists falls back to All.
        if(!_stationFilters.Contains(_stationFilter))_stationFilter="All";
        _recipesCached=true;
        MagicStoragePlugin.Log.LogInfo($"v0.1.38 Crafting: {_stationLevels.Count} nearby station type(s), " +
            $"{_cachedRecipes.Count} recipe(s) cached (hand + station); vanilla-state accepted {accepted}.");
    }

    /// <summary>
    /// Hand recipes are always ready. Station recipes need their key's cached level to be at least
    /// max(1, minimum level), otherwise status reads "Requires Name level 2".
    /// </summary>
    private bool StationReady(Recipe recipe,out string status)
    {
        status="Ready";
        if(recipe==null){status="Invalid recipe";return false;}
        if(recipe.m_craftingStation==null)return true;
        string key=StationKey(recipe.m_craftingStation);
        int requiredLevel=Math.Max(1,recipe.m_minStationLevel);
        if(!_stationLevels.TryGetValue(key,out int level)||level<requiredLevel)
        {
            string name=Localization.instance!=null?Localization.instance.Localize(recipe.m_craftingStation.m_name):recipe.m_craftingStation.m_name;
            status=$"Requires {name} level {requiredLevel}";
            return false;
        }
        return true;
    }

    /// <summary>
    /// A requirement applies when its upgrader flag matches whether the
    /// recipe's station is an upgrader.
    /// </summary>
    private static bool IsRequirementUsedAtRecipeStation(Recipe recipe,Piece.Requirement req)
    {
        if(recipe==null||req==null)return false;
        // A recipe without a station counts as a non-upgrader, so only requirements whose upgrader
        // flag is false apply to it.
        bool recipeUsesUpgraderResources=recipe.m_craftingStation!=null&&recipe.m_craftingStation.m_upgrader;
        return req.m_upgraderResource==recipeUsesUpgraderResources;
    }

    /// <summary>
    /// Quantity for a first-quality craft, from GetAmount(1) or m_amount if that throws, never
    /// below 0.
    /// </summary>
    private static int CraftRequirementAmount(Piece.Requirement req)
    {
        if(req==null)return 0;
        try{return Math.Max(0,req.GetAmount(1));}
        catch{return Math.Max(0,req.m_amount);}
    }

    /// <summary>
    /// Lazy iterator that yields only requirements with item data, matching the station's upgrader
    /// kind and needing more than 0. Each foreach walks the resource list again.
    /// </summary>
    private IEnumerable<Piece.Requirement> ActiveCraftRequirements(Recipe recipe)
    {
        if(recipe?.m_resources==null)yield break;
        foreach(var req in recipe.m_resources)
        {
            if(req?.m_resItem?.m_itemData?.m_shared==null)continue;
            if(!IsRequirementUsedAtRecipeStation(recipe,req))continue;
            if(CraftRequirementAmount(req)<=0)continue;
            yield return req;
        }
    }

    /// <summary>
    /// Live sum of the player's stacks with this shared name; an empty name gives 0.
    /// </summary>
    private int PlayerInventoryCount(string sharedName)
    {
        var inv=Player.m_localPlayer?.GetInventory();
        if(inv==null||string.IsNullOrEmpty(sharedName))return 0;
        int total=0;
        foreach(var item in inv.GetAllItems())if(item?.m_shared?.m_name==sharedName)total+=Math.Max(0,item.m_stack);
        return total;
    }

    /// <summary>
    /// Cached network count from the last refresh plus the live player count: 7 stored and 3
    /// carried give 10.
    /// </summary>
    private int CombinedMaterialCount(string sharedName)
    {
        int stored=_storedCounts.TryGetValue(sharedName,out int count)?count:0;
        return stored+PlayerInventoryCount(sharedName);
    }

    /// <summary>
    /// Iterates over a ToList snapshot because RemoveItem changes the inventory during the loop.
    /// Returns the amount actually removed: needing 12 from stacks of 5 and 10 takes 5, then 7.
    /// </summary>
    private int ConsumePlayerInventory(string sharedName,int amount)
    {
        if(amount<=0)return 0;
        var inv=Player.m_localPlayer?.GetInventory();
        if(inv==null)return 0;
        int remaining=amount;
        foreach(var item in inv.GetAllItems().Where(x=>x?.m_shared?.m_name==sharedName).ToList())
        {
            if(remaining<=0)break;
            int take=Math.Min(remaining,item.m_stack);
            inv.RemoveItem(item,take);
            remaining-=take;
        }
        return amount-remaining;
    }

    /// <summary>
    /// Player stacks are used first, and only the remainder is asked of the network; true when the
    /// player covered it all or the network consume succeeded.
    /// </summary>
    private bool ConsumeCombinedMaterial(string sharedName,int amount)
    {
        int fromPlayer=ConsumePlayerInventory(sharedName,amount);
        int remaining=amount-fromPlayer;
        return remaining<=0||StorageNetwork.Consume(_core,sharedName,remaining);
    }

    /// <summary>
    /// Checks the station, then each active requirement against the combined count, stopping at the
    /// first shortage with "Missing materials".
    /// </summary>
    private bool CanCraft(Recipe recipe,out string reason)
    {
        if(!StationReady(recipe,out reason))return false;
        foreach(var req in ActiveCraftRequirements(recipe))
        {
            int need=CraftRequirementAmount(req);
            if(CombinedMaterialCount(req.m_resItem.m_itemData.m_shared.m_name)<need){reason="Missing materials";return false;}
        }
        reason="Ready";
        return true;
    }

    /// <summary>
    /// Cooking status comes from ImpactfulSkillsCompat; otherwise 0.25 is raised on Cooking or
    /// Crafting, resolved by case-insensitive enum name. Errors are only logged.
    /// </summary>
    private void AwardCraftExperience(Recipe recipe,ItemDrop.ItemData result)
    {
        var player=Player.m_localPlayer;if(player==null||recipe==null||result==null)return;
        bool cooking=ImpactfulSkillsCompat.IsCookingRecipe(recipe,result);
        try
        {
            // When the compatibility layer awards cooking itself, do not raise the skill again.
            if(cooking&&ImpactfulSkillsCompat.AwardMagicStorageCooking(player,recipe,result,0.25f))return;
            string skillName=cooking?"Cooking":"Crafting";
            if(!Enum.TryParse<Skills.SkillType>(skillName,true,out var skill)){
                MagicStoragePlugin.Log.LogWarning("Could not resolve vanilla "+skillName+" skill; no craft XP awarded.");return;
            }
            player.RaiseSkill(skill,0.25f);
            MagicStoragePlugin.Log.LogInfo("Magic Storage craft XP: +0.25 "+skillName+".");
        }
        catch(Exception ex)
        {
            MagicStoragePlugin.Log.LogWarning("Could not award craft XP after Magic Storage craft: "+ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Order: refresh, check, build the result, confirm inventory space before taking anything,
    /// take each material, add the item, award skill, then refresh items and rebuild recipes.
    /// </summary>
    private void Craft(Recipe recipe)
    {
        // Stored counts are read afresh, so no material is used for a craft that storage can no
        // longer cover.
        RefreshCache(true);
        if(!CanCraft(recipe,out string error)){MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,error);return;}
        var result=recipe.m_item?.m_itemData;if(result==null)return;
        var clone=result.Clone();
        // Drop prefab and stack count come from the recipe; a recipe amount of 0 still yields 1.
        clone.m_dropPrefab=recipe.m_item.gameObject;
        clone.m_stack=Math.Max(1,recipe.m_amount);
        var inv=Player.m_localPlayer.GetInventory();
        if(!inv.CanAddItem(clone))
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,MSLoc.T("inventory_full"));
            return;
        }
        foreach(var req in ActiveCraftRequirements(recipe))
        {
            if(!ConsumeCombinedMaterial(req.m_resItem.m_itemData.m_shared.m_name,CraftRequirementAmount(req)))
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,"Materials changed; craft cancelled");
                RefreshCache(true);return;
            }
        }
        if(!inv.AddItem(clone))
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,MSLoc.T("inventory_full"));
            return;
        }
        AwardCraftExperience(recipe,clone);
        RefreshCache(true);
        // Recipes and station levels are rebuilt after each craft, so the lists match the new
        // state.
        CacheStationsAndRecipes();
    }

    /// <summary>
    /// Same filtering as ActiveCraftRequirements, but the amount is for targetQuality. If GetAmount
    /// throws, it uses m_amount + m_amountPerLevel × (target − 1) when the per-level amount is
    /// positive: 10 + 5 × 2 = 20 for target 3.
    /// </summary>
    private IEnumerable<Piece.Requirement> ActiveUpgradeRequirements(Recipe recipe,int targetQuality)
    {
        if(recipe?.m_resources==null)yield break;
        bool stationUsesUpgraderResources=recipe.m_craftingStation!=null&&recipe.m_craftingStation.m_upgrader;
        foreach(var req in recipe.m_resources)
        {
            if(req?.m_resItem?.m_itemData?.m_shared==null)continue;
            if(req.m_upgraderResource!=stationUsesUpgraderResources)continue;
            int need=0;try{need=Math.Max(0,req.GetAmount(targetQuality));}catch{need=Math.Max(0,req.m_amountPerLevel>0?req.m_amount+req.m_amountPerLevel*(targetQuality-1):req.m_amount);}
            if(need<=0)continue;
            yield return req;
        }
    }

    /// <summary>
    /// Same amount rule as the filter above, so the listed and consumed counts agree.
    /// </summary>
    private int UpgradeRequirementAmount(Piece.Requirement req,int targetQuality)
    {
        if(req==null)return 0;
        try{return Math.Max(0,req.GetAmount(targetQuality));}
        catch{return Math.Max(0,req.m_amountPerLevel>0?req.m_amount+req.m_amountPerLevel*(targetQuality-1):req.m_amount);}
    }

    /// <summary>
    /// Returns the first enabled recipe in ObjectDB order whose result shares the item's shared
    /// name and that the player knows, or null.
    /// </summary>
    private Recipe FindUpgradeRecipe(ItemDrop.ItemData item)
    {
        if(item?.m_shared==null||ObjectDB.instance?.m_recipes==null)return null;
        foreach(var r in ObjectDB.instance.m_recipes)
        {
            var resultItem=r?.m_item?.m_itemData; if(resultItem?.m_shared==null||!r.m_enabled)continue;
            if(resultItem.m_shared.m_name!=item.m_shared.m_name)continue;
            if(!PlayerKnowsRecipe(r))continue;
            return r;
        }
        return null;
    }

    /// <summary>
    /// Lists the player's items below their maximum quality, with a maximum under 1 treated as 1,
    /// that also have a known recipe: quality 2 of max 4 is listed with target 3.
    /// </summary>
    private List<UpgradeEntry> GetUpgradeEntries()
    {
        var result=new List<UpgradeEntry>();
        var inv=Player.m_localPlayer?.GetInventory();if(inv==null)return result;
        foreach(var item in inv.GetAllItems())
        {
            if(item?.m_shared==null)continue;
            int max=Math.Max(1,item.m_shared.m_maxQuality);
            if(item.m_quality>=max)continue;
            var recipe=FindUpgradeRecipe(item); if(recipe==null)continue;
            result.Add(new UpgradeEntry{Item=item,Recipe=recipe});
        }
        return result;
    }

    private bool CanUpgrade(UpgradeEntry entry,out string reason)
    {
        reason="Ready";
        if(entry?.Item==null||entry.Recipe==null){reason="Invalid item";return false;}
        if(!StationReady(entry.Recipe,out reason))return false;
        int target=entry.Item.m_quality+1;
        // Side effect: an item lacking a drop prefab gets the recipe's, even when the check then
        // fails.
        if(entry.Item.m_dropPrefab==null&&entry.Recipe?.m_item!=null)entry.Item.m_dropPrefab=entry.Recipe.m_item.gameObject;
        foreach(var req in ActiveUpgradeRequirements(entry.Recipe,target))
        {
            int need=UpgradeRequirementAmount(req,target);
            int have=CombinedMaterialCount(req.m_resItem.m_itemData.m_shared.m_name);
            if(have<need){reason="Missing materials";return false;}
        }
        return true;
    }

    /// <summary>
    /// Refreshes, rechecks and takes materials for quality + 1, then changes the live inventory
    /// item in place: quality rises and durability is set to the new maximum. Inventory's private
    /// Changed method is then called through reflection, and failures of either step are ignored.
    /// </summary>
    private void UpgradeItem(UpgradeEntry entry)
    {
        RefreshCache(true);
        if(!CanUpgrade(entry,out string why)){MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,why);return;}
        int target=entry.Item.m_quality+1;
        foreach(var req in ActiveUpgradeRequirements(entry.Recipe,target))
            if(!ConsumeCombinedMaterial(req.m_resItem.m_itemData.m_shared.m_name,UpgradeRequirementAmount(req,target))){MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,"Materials changed; upgrade cancelled");RefreshCache(true);return;}
        entry.Item.m_quality=target;
        try{entry.Item.m_durability=entry.Item.GetMaxDurability();}catch{}
        try{AccessTools.Method(typeof(Inventory),"Changed")?.Invoke(Player.m_localPlayer.GetInventory(),null);}catch{}
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,$"Upgraded {(Localization.instance!=null?Localization.instance.Localize(entry.Item.m_shared.m_name):entry.Item.m_shared.m_name)} to quality {target}");
        RefreshCache(true);CacheStationsAndRecipes();
    }

    /// <summary>
    /// Names stations in ObjectDB recipe order with their localized names, one per key. Keys that
    /// no recipe references are appended by raw key: "Stations in range: A 2, B 1".
    /// </summary>
    private string StationSummary()
    {
        if(_stationLevels.Count==0)return"Stations in range: None";
        var parts=new List<string>();
        var seen=new HashSet<string>();
        foreach(var recipe in ObjectDB.instance?.m_recipes??new List<Recipe>())
        {
            var st=recipe?.m_craftingStation;if(st==null)continue;
            string key=StationKey(st);if(seen.Contains(key)||!_stationLevels.TryGetValue(key,out int level))continue;
            seen.Add(key);
            string name=Localization.instance!=null?Localization.instance.Localize(st.m_name):st.m_name;
            parts.Add($"{name} {level}");
        }
        foreach(var kv in _stationLevels)if(!seen.Contains(kv.Key))parts.Add($"{kv.Key} {kv.Value}");
        return "Stations in range: "+string.Join(", ",parts);
    }

    /// <summary>
    /// Draws one 64 px row per upgradable item that matches the search by localized name. Each
    /// requirement is shown as have/need, green when covered and red when short.
    /// </summary>
    private void DrawUpgrade()
    {
        if(!_recipesCached)CacheStationsAndRecipes();
        float width=Mathf.Max(300,_window.width-36);
        GUI.Label(new Rect(18,124,width,24),StationSummary());

        var entries=GetUpgradeEntries().Where(e=>string.IsNullOrWhiteSpace(_search)||(Localization.instance!=null?Localization.instance.Localize(e.Item.m_shared.m_name):e.Item.m_shared.m_name).IndexOf(_search,StringComparison.OrdinalIgnoreCase)>=0).ToList();
        float viewH=_window.height-42; float listH=Mathf.Max(140,viewH-166);
        // Content height is at least the view height less 10 px, so the scroll view does not
        // collapse with few entries.
        float inner=Mathf.Max(280,width-20); _upgradeScroll=GUI.BeginScrollView(new Rect(18,154,width,listH),_upgradeScroll,new Rect(0,0,inner,Math.Max(listH-10,entries.Count*64)));
        int y=0;
        foreach(var entry in entries)
        {
            var item=entry.Item; var recipe=entry.Recipe; var icon=item.GetIcon();
            // Sprites may sit in an atlas, so the sprite rect is normalized by the texture size:
            // rect (64, 0, 64, 64) in a 256x256 texture gives UV (0.25, 0, 0.25, 0.25).
            if(icon!=null&&icon.texture!=null){var rr=icon.textureRect;var tt=icon.texture;var uv=new Rect(rr.x/tt.width,rr.y/tt.height,rr.width/tt.width,rr.height/tt.height);GUI.DrawTextureWithTexCoords(new Rect(4,y+4,48,48),tt,uv,true);}
            string itemName=Localization.instance!=null?Localization.instance.Localize(item.m_shared.m_name):item.m_shared.m_name;
            string stationName=recipe.m_craftingStation==null?"Hand Crafting":(Localization.instance!=null?Localization.instance.Localize(recipe.m_craftingStation.m_name):recipe.m_craftingStation.m_name);
            // Button width is 19% of the inner width, clamped to 105..150, right-aligned 12 px
            // from the edge; the title fills the space before it.
            float btnW=Mathf.Clamp(inner*.19f,105,150); float rightX=inner-btnW-12; float titleW=Mathf.Max(120,rightX-70);
            GUI.Label(new Rect(60,y+2,titleW,24),$"{itemName}  quality {item.m_quality} → {item.m_quality+1}  ({stationName})");

            int target=item.m_quality+1;
            float reqX=60;
            foreach(var req in ActiveUpgradeRequirements(recipe,target))
            {
                string reqName=Localization.instance!=null?Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name):req.m_resItem.m_itemData.m_shared.m_name;
                int need=UpgradeRequirementAmount(req,target); int have=CombinedMaterialCount(req.m_resItem.m_itemData.m_shared.m_name);
                var mat=new GUIStyle(GUI.skin.label);mat.normal.textColor=have>=need?new Color(.55f,.85f,.38f,1):new Color(.95f,.35f,.28f,1);
                string matText=$"{reqName} {have}/{need}";float matW=Mathf.Min(170,mat.CalcSize(new GUIContent(matText)).x+12);
                GUI.Label(new Rect(reqX,y+28,matW,24),matText,mat);reqX+=matW;
            }

            bool ready=CanUpgrade(entry,out string why);
            var rect=new Rect(rightX,y+10,btnW,36);
            // After an upgrade, the scroll view is closed before returning, because every
            // BeginScrollView needs its EndScrollView; the remaining rows are skipped for this
            // event.
            if(ready){if(GUI.Button(rect,"Upgrade",_craftReadyStyle)){UpgradeItem(entry);GUI.EndScrollView();return;}}
            else{GUI.enabled=false;GUI.Button(rect,"—",_craftDisabledStyle);GUI.enabled=true;GUI.Label(new Rect(rightX,y+46,btnW,18),why);}
            y+=64;
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Draws a horizontally scrolling station tab strip, then a virtualized recipe list filtered by
    /// search and tab.
    /// </summary>
    private void DrawCrafting()
    {
        if(!_recipesCached)CacheStationsAndRecipes();
        float width=Mathf.Max(300,_window.width-36);
        float tabX=18,tabY=150,arrowW=28;
        float tabViewW=Mathf.Max(120,width-arrowW*2-8);
        var tabWidths=new Dictionary<string,float>();
        float totalW=0;
        foreach(var filter in _stationFilters)
        {
            var style=filter==_stationFilter?_tabActiveStyle:_tabStyle;
            // Tab width is the text width plus 30, clamped to 64..260, with 6 px gaps; tabs of
            // 100, 120 and 150 total 382, so a 300 px view allows 82 px of scroll.
            float w=Mathf.Clamp(style.CalcSize(new GUIContent(filter)).x+30,64,260);
            tabWidths[filter]=w;
            totalW+=w+6;
        }
        totalW=Mathf.Max(tabViewW,Mathf.Max(0,totalW-6));
        float maxTabScroll=Mathf.Max(0,totalW-tabViewW);
        _stationTabScroll.x=Mathf.Clamp(_stationTabScroll.x,0,maxTabScroll);
        // Arrow buttons shift the strip by 140 px, bounded by 0 and the maximum scroll.
        if(GUI.Button(new Rect(tabX,tabY,arrowW,28),"‹",_button))_stationTabScroll.x=Mathf.Max(0,_stationTabScroll.x-140);
        if(GUI.Button(new Rect(tabX+arrowW+4+tabViewW+4,tabY,arrowW,28),"›",_button))_stationTabScroll.x=Mathf.Min(maxTabScroll,_stationTabScroll.x+140);
        var tabView=new Rect(tabX+arrowW+4,tabY,tabViewW,28);
        // The group clips tabs outside the view; buttons are placed at an offset of minus the
        // scroll.
        GUI.BeginGroup(tabView);
        float tx=-_stationTabScroll.x;
        foreach(var filter in _stationFilters)
        {
            float w=tabWidths[filter];
            var style=filter==_stationFilter?_tabActiveStyle:_tabStyle;
            // Picking a tab resets the recipe list to the top.
            if(GUI.Button(new Rect(tx,0,w,28),filter,style)){_stationFilter=filter;_craftScroll=Vector2.zero;}
            tx+=w+6;
        }
        GUI.EndGroup();
        // The mouse wheel over the strip scrolls it 35 px per wheel unit and consumes the event.
        if(tabView.Contains(Event.current.mousePosition)&&Event.current.type==EventType.ScrollWheel)
        {
            _stationTabScroll.x=Mathf.Clamp(_stationTabScroll.x+Event.current.delta.y*35,0,maxTabScroll);
            Event.current.Use();
        }

        var recipes=_cachedRecipes.Where(recipe=>
        {
            string name=Localization.instance!=null?Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name):recipe.m_item.m_itemData.m_shared.m_name;
            if(!string.IsNullOrWhiteSpace(_search)&&name.IndexOf(_search,StringComparison.OrdinalIgnoreCase)<0)return false;
            if(_stationFilter=="All")return true;
            // Hand recipes show only under All and Hand Crafting; others match when their station
            // label equals the tab, which holds while _stationLevels is unchanged.
            if(recipe.m_craftingStation==null)return _stationFilter=="Hand Crafting";
            return StationTabLabel(recipe.m_craftingStation)==_stationFilter;
        }).ToList();
        float viewH=_window.height-42; float listH=Mathf.Max(140,viewH-190); float inner=Mathf.Max(280,width-20);
        // Only the rows in view are drawn.
        int visibleRows=Math.Max(3,Mathf.CeilToInt(listH/64)+1);
        // First row comes from scroll y / 64, clamped, so the last rows still fill the view. With
        // a 300 px list, 6 rows are drawn; with 50 recipes and scroll 700, rows 10..15 are drawn
        // from y 640.
        int maxFirst=Math.Max(0,recipes.Count-visibleRows);
        int first=Mathf.Clamp((int)(_craftScroll.y/64),0,maxFirst);
        int last=Math.Min(recipes.Count,first+visibleRows);
        // Content height covers every recipe, so the scrollbar matches the full list even though
        // only visible rows are drawn.
        _craftScroll=GUI.BeginScrollView(new Rect(18,184,width,listH),_craftScroll,new Rect(0,0,inner,Math.Max(listH-10,recipes.Count*64)));
        int y=first*64;
        for(int i=first;i<last;i++)
        {
            var recipe=recipes[i];
            var item=recipe.m_item.m_itemData;
            string itemName=Localization.instance!=null?Localization.instance.Localize(item.m_shared.m_name):item.m_shared.m_name;
            var icon=item.GetIcon();
            if(icon!=null&&icon.texture!=null){var rr=icon.textureRect;var tt=icon.texture;var uv=new Rect(rr.x/tt.width,rr.y/tt.height,rr.width/tt.width,rr.height/tt.height);GUI.DrawTextureWithTexCoords(new Rect(4,y+4,48,48),tt,uv,true);}
            float btnW=Mathf.Clamp(inner*.19f,105,150); float rightX=inner-btnW-12; float titleW=Mathf.Max(120,rightX-70);
            GUI.Label(new Rect(60,y+3,titleW,24),itemName);
            // Each requirement reads as "Name have/need", and have includes both stored and
            // carried counts.
            string reqText=string.Join("   ",ActiveCraftRequirements(recipe).Select(q=>
            {
                string reqName=Localization.instance!=null?Localization.instance.Localize(q.m_resItem.m_itemData.m_shared.m_name):q.m_resItem.m_itemData.m_shared.m_name;
                int have=CombinedMaterialCount(q.m_resItem.m_itemData.m_shared.m_name);
                return $"{reqName} {have}/{CraftRequirementAmount(q)}";
            }));
            GUI.Label(new Rect(60,y+27,titleW,25),reqText);
            bool ready=CanCraft(recipe,out string why);
            var rect=new Rect(rightX,y+10,btnW,36);
            if(ready){if(GUI.Button(rect,MSLoc.T("craft"),_craftReadyStyle))Craft(recipe);}
            else{GUI.enabled=false;GUI.Button(rect,MSLoc.T("craft"),_craftDisabledStyle);GUI.enabled=true;GUI.Label(new Rect(rightX,y+46,btnW,18),why);}
            y+=64;
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Starts a storage drag from a slot press. Shift, taken from the click event or the keyboard,
    /// selects game-stack mode. Count and max stack are at least 1, and the start position is
    /// recorded in top-left screen coordinates for Update's distance check.
    /// </summary>
    private void StartStorageDrag(ItemSummary item,bool shiftFromClickEvent=false)
    {
        if(item==null||string.IsNullOrEmpty(item.Name))return;
        _storageDragActive=true;
        _storageMouseStartedOnSlot=true;
        _storageDragName=item.Name;
        _storageDragDisplayName=item.DisplayName;
        _storageDragIcon=item.Icon;
        _storageDragCount=Math.Max(1,item.Count);
        bool shift=shiftFromClickEvent||Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift);
        _storageDragGameStack=shift;
        _storageDragWholeStack=false;
        _storageDragMaxStack=Math.Max(1,item.Sample?.m_shared?.m_maxStackSize??1);
        _storageDragStartScreen=new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y);
    }

    /// <summary>
    /// Amount: in game-stack mode, the smaller of max stack and stored count; in whole-stack mode,
    /// the stored count; else 1. With 250 stored and max stack 100, Shift takes 100 and a plain
    /// click takes 1. Items are withdrawn one at a time, stopping at the first failure.
    /// </summary>
    private void FinishStorageDragToPlayer()
    {
        var inv=Player.m_localPlayer?.GetInventory();
        if(inv==null||_core==null||string.IsNullOrEmpty(_storageDragName))return;
        int amount=_storageDragGameStack?Math.Min(Math.Max(1,_storageDragMaxStack),Math.Max(1,_storageDragCount)):_storageDragWholeStack?Math.Max(1,_storageDragCount):1;
        int moved=0;
        for(int i=0;i<amount;i++)
        {
            if(!StorageNetwork.WithdrawOne(_core,_storageDragName,inv))break;
            moved++;
        }
        // Only a complete failure is reported; a partial move refreshes and logs the moved count.
        if(moved==0)MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,MSLoc.T("inventory_full_or_unavailable"));
        else
        {
            RefreshCache(true);
            MagicStoragePlugin.Log.LogInfo($"v0.1.38 transfer: withdrew {moved} '{_storageDragName}' to player inventory.");
        }
    }

    private void ClearStorageDrag()
    {
        _storageDragActive=false;
        _storageDragName=null;
        _storageDragDisplayName=null;
        _storageDragIcon=null;
        _storageDragCount=0;
        _storageDragWholeStack=false;
        _storageDragGameStack=false;
        _storageDragMaxStack=1;
    }

    /// <summary>
    /// Ghost box sits 14 px below and right of the mouse. Event.current is preferred, with flipped
    /// Input as fallback when there is no event.
    /// </summary>
    private void DrawStorageDragGhost()
    {
        if(!_storageDragActive)return;
        var mouse=Event.current!=null?Event.current.mousePosition:new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y);
        var box=new Rect(mouse.x+14,mouse.y+14,140,54);
        GUI.Box(box,"",_slotStyle??GUI.skin.box);
        if(_storageDragIcon!=null&&_storageDragIcon.texture!=null)
        {
            var rr=_storageDragIcon.textureRect;var tt=_storageDragIcon.texture;
            var uv=new Rect(rr.x/tt.width,rr.y/tt.height,rr.width/tt.width,rr.height/tt.height);
            GUI.DrawTextureWithTexCoords(new Rect(box.x+5,box.y+5,42,42),tt,uv,true);
        }
        GUI.Label(new Rect(box.x+52,box.y+7,84,38),(_storageDragDisplayName??_storageDragName)+(_storageDragWholeStack?$" x{_storageDragCount}":" x1"));
    }

    /// <summary>
    /// Deposits the item on the vanilla inventory cursor, but only when it was picked up from the
    /// player's own inventory. A cursor item no longer in that inventory is dropped from the cursor
    /// and not deposited. After a successful deposit, the cursor is cleared, the cache refreshed
    /// and the event consumed.
    /// </summary>
    private void TryDepositCursorItem()
    {
        try
        {
            var gui=InventoryGui.instance;
            var player=Player.m_localPlayer;
            if(gui==null||player==null)return;
            var dragItem=AccessTools.Field(typeof(InventoryGui),"m_dragItem")?.GetValue(gui) as ItemDrop.ItemData;
            var dragInventory=AccessTools.Field(typeof(InventoryGui),"m_dragInventory")?.GetValue(gui) as Inventory;
            if(dragItem==null||dragInventory==null||dragInventory!=player.GetInventory())return;
            if(!StorageNetwork.SourceItemStillPresent(dragInventory,dragItem))
            {
                MagicStoragePlugin.Log.LogWarning("v1.4.9 Stale InventoryGui drag rejected for '"+dragItem.m_shared?.m_name+"'. Clearing salvaged-item cursor reference.");
                // SetupDragItem(null, null, 1) is how the vanilla cursor is emptied here.
                var clear=AccessTools.Method(typeof(InventoryGui),"SetupDragItem",new[]{typeof(ItemDrop.ItemData),typeof(Inventory),typeof(int)});
                clear?.Invoke(gui,new object[]{null,null,1});
                return;
            }
            if(StorageNetwork.DepositItem(_core,dragItem,dragInventory))
            {
                var setupDrag=AccessTools.Method(typeof(InventoryGui),"SetupDragItem",new[]{typeof(ItemDrop.ItemData),typeof(Inventory),typeof(int)});
                setupDrag?.Invoke(gui,new object[]{null,null,1});
                RefreshCache(true);
                MagicStoragePlugin.Log.LogInfo("v0.1.38 transfer: deposited '"+dragItem.m_shared?.m_name+"' from player inventory.");
                Event.current?.Use();
            }
        }
        catch(Exception ex)
        {
            MagicStoragePlugin.Log.LogWarning("Drag deposit failed: "+ex.Message);
        }
    }

    /// <summary>
    /// Static deposit of a split cursor into ActiveCore, with the same source checks as
    /// TryDepositCursorItem. It deposits the vanilla split amount (m_dragAmount), at least 1 and at
    /// most the stack: 30 requested from a stack of 20 gives 20. There is no refresh here, so the
    /// display updates on the next throttled tick.
    /// </summary>
    internal static void TryAutoDepositSplitCursor()
    {
        try
        {
            if(!IsOpen||ActiveCore==null)return;
            var gui=InventoryGui.instance;
            var player=Player.m_localPlayer;
            if(gui==null||player==null)return;
            var dragItem=AccessTools.Field(typeof(InventoryGui),"m_dragItem")?.GetValue(gui) as ItemDrop.ItemData;
            var dragInventory=AccessTools.Field(typeof(InventoryGui),"m_dragInventory")?.GetValue(gui) as Inventory;
            if(dragItem==null||dragInventory==null||dragInventory!=player.GetInventory())return;
            if(!StorageNetwork.SourceItemStillPresent(dragInventory,dragItem))
            {
                MagicStoragePlugin.Log.LogWarning("v1.4.9 Rejected stale split cursor after item removal/salvage.");
                AccessTools.Method(typeof(InventoryGui),"SetupDragItem",new[]{typeof(ItemDrop.ItemData),typeof(Inventory),typeof(int)})?.Invoke(gui,new object[]{null,null,1});
                return;
            }
            int amount=1;
            var amountField=AccessTools.Field(typeof(InventoryGui),"m_dragAmount");
            if(amountField!=null)amount=Math.Max(1,Convert.ToInt32(amountField.GetValue(gui)));
            amount=Math.Min(amount,dragItem.m_stack);
            if(StorageNetwork.DepositItemAmount(ActiveCore,dragItem,dragInventory,amount))
            {
                var setupDrag=AccessTools.Method(typeof(InventoryGui),"SetupDragItem",new[]{typeof(ItemDrop.ItemData),typeof(Inventory),typeof(int)});
                setupDrag?.Invoke(gui,new object[]{null,null,1});
                MagicStoragePlugin.Log.LogInfo($"v1.2.8 split deposit: deposited selected split amount x{amount} '{dragItem.m_shared?.m_name}'.");
            }
            else
            {
                player.Message(MessageHud.MessageType.TopLeft,MSLoc.T("magic_storage_full"));
            }
        }
        catch(Exception ex)
        {
            MagicStoragePlugin.Log.LogWarning("Split auto-deposit failed: "+ex.Message);
        }
    }

    /// <summary>
    /// Copies the style and shrinks its font one point at a time, down to 10, until the text fits
    /// the width less 14 px; longer text is clipped. A base font size of 0 is treated as 15.
    /// </summary>
    private bool FitButton(Rect rect,string text,GUIStyle baseStyle)
    {
        var style=new GUIStyle(baseStyle);
        style.wordWrap=false;
        style.clipping=TextClipping.Clip;
        style.fontSize=style.fontSize>0?style.fontSize:15;
        var content=new GUIContent(text??string.Empty);
        float maxW=Mathf.Max(12,rect.width-14);
        while(style.fontSize>10&&style.CalcSize(content).x>maxW)style.fontSize--;
        return GUI.Button(rect,content,style);
    }

    /// <summary>
    /// Slot capacity is width × height of the container's inventory; a missing container or
    /// inventory gives 0.
    /// </summary>
    private static int NetworkContainerCapacity(Container container)
    {
        if(container==null)return 0;
        var inv=container.GetInventory();
        if(inv==null)return 0;
        return Math.Max(0,inv.GetWidth()*inv.GetHeight());
    }

    /// <summary>
    /// Window callback: header, help toggle, network line, tab and action row, then the active
    /// tab's body and footer. Crafting, Upgrade and Help return early, so the final
    /// click-swallowing step runs only on the storage tab.
    /// </summary>
    private void DrawWindow(int id)
    {
        HandleWindowInteraction();
        // Right edge and content width keep 18 px margins; width never drops below 300.
        float right=_window.width-18;
        float width=Mathf.Max(300,_window.width-36);
        float footerY=_window.height-42;
        GUI.Label(new Rect(18,16,Mathf.Max(200,width-120),35),MSLoc.T("magic_storage"),_title);
        // While help is open, only the tutorial is drawn, and everything after it is skipped.
        if(FitButton(new Rect(right-88,14,88,32),_helpOpen?MSLoc.T("close"):"? "+MSLoc.T("tutorial_button"),_button))
        {
            _helpOpen=!_helpOpen;
            _helpScroll=Vector2.zero;
        }
        if(_helpOpen)
        {
            GUI.Label(new Rect(18,54,width,38),MSLoc.T("tutorial_title"),_title);
            var helpView=new Rect(18,98,width,Mathf.Max(220,_window.height-153));
            _helpScroll=GUI.BeginScrollView(helpView,_helpScroll,new Rect(0,0,Mathf.Max(280,width-22),1120));
            MagicStorageTutorial.Draw(new Rect(8,0,Mathf.Max(260,width-42),1110));
            GUI.EndScrollView();
            return;
        }
        // The report lies over the tab row and the grid, so it takes its clicks before the controls
        // beneath it see them; it is painted last, on top.
        if(_depositReportOpen&&!_craftingTab&&!_upgradeTab&&Event.current.type!=EventType.Repaint)DrawDepositReport();

        // Used slots count item stacks in every container: three 8x4 chests give 96 total slots.
        int usedSlots=_cachedContainers.Where(c=>c!=null&&c.GetInventory()!=null).Sum(c=>c.GetInventory().GetAllItems().Count);
        int totalSlots=_cachedContainers.Sum(NetworkContainerCapacity);
        GUI.Label(new Rect(18,53,width,24),MSLoc.F("network_line",new object[]{_cachedContainers.Count,usedSlots,totalSlots,MagicStoragePlugin.NetworkRadius.Value.ToString("0.#",CultureInfo.CurrentCulture)}));
        float gap=8;
        // Range button width is its text plus 28, clamped to 118..190. The three tab buttons share
        // the width of the widest label plus 28, clamped to 92..140, laid left to right with 8 px
        // gaps.
        float rangeW=Mathf.Clamp(_button.CalcSize(new GUIContent(_core.RangeVisible?MSLoc.T("range_on"):MSLoc.T("range_off"))).x+28,118,190);
        float tabW=Mathf.Clamp(Mathf.Max(Mathf.Max(_tabStyle.CalcSize(new GUIContent(MSLoc.T("storage"))).x,_tabStyle.CalcSize(new GUIContent(MSLoc.T("crafting"))).x),_tabStyle.CalcSize(new GUIContent("Upgrade")).x)+28,92,140);
        float rangeX=18;
        float storageX=rangeX+rangeW+gap;
        float craftX=storageX+tabW+gap;
        float upgradeX=craftX+tabW+gap;
        if(FitButton(new Rect(rangeX,86,rangeW,32),_core.RangeVisible?MSLoc.T("range_on"):MSLoc.T("range_off"),_button))_core.ToggleRange();
        if(FitButton(new Rect(storageX,86,tabW,32),MSLoc.T("storage"),!(_craftingTab||_upgradeTab)?_tabActiveStyle:_tabStyle))
        {
            _craftingTab=false;
            _upgradeTab=false;
        }
        if(FitButton(new Rect(craftX,86,tabW,32),MSLoc.T("crafting"),_craftingTab?_tabActiveStyle:_tabStyle))
        {
            _craftingTab=true;
            _upgradeTab=false;
            if(!_recipesCached)CacheStationsAndRecipes();
        }
        if(FitButton(new Rect(upgradeX,86,tabW,32),"Upgrade",_upgradeTab?_tabActiveStyle:_tabStyle))
        {
            _upgradeTab=true;
            _craftingTab=false;
            if(!_recipesCached)CacheStationsAndRecipes();
        }
        float searchX=upgradeX+tabW+12;
        if(_craftingTab||_upgradeTab)
        {
            _search=GUI.TextField(new Rect(searchX,86,Mathf.Max(120,right-searchX),32),_search);
        }
        else
        {
            // On the storage tab, the search field shares its row with Deposit All, which takes
            // 28% of the width, clamped to 145..265.
            float depositW=Mathf.Clamp(width*.28f,145,265);
            float depositX=right-depositW;
            float searchW=Mathf.Max(100,depositX-searchX-gap);
            _search=GUI.TextField(new Rect(searchX,86,searchW,32),_search);
            if(FitButton(new Rect(depositX,86,depositW,32),MSLoc.T("deposit_all"),_button))
            {
                // DepositAll returns the stored count; the details are read from the static
                // LastDepositAllReport, and the popup opens only if the report has entries.
                int stored=StorageNetwork.DepositAll(_core,Player.m_localPlayer.GetInventory());
                _depositReport=StorageNetwork.LastDepositAllReport;
                _depositReportScroll=Vector2.zero;
                _depositReportOpen=_depositReport!=null&&_depositReport.Entries.Count>0;
                RefreshCache(true);
                int failed=_depositReport?.FailedStacks??0;
                int protectedStacks=_depositReport?.ProtectedStacks??0;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,$"Magic Storage: stored {stored}; {failed} failed, {protectedStacks} protected."+(_depositReportOpen?" See Deposit Report.":""));
            }
        }
        // List starts at 154 px, or 188 px on the storage tab below the category row and help
        // line.
        float listTop=154;
        if(!_craftingTab&&!_upgradeTab)
        {
            float catY=124;
            float catGap=3;
            // Category buttons share the width equally, minus 3 px gaps: (824 − 24) / 9 ≈ 88.9
            // each.
            float catW=(width-catGap*(ItemCategories.Length-1))/ItemCategories.Length;
            for(int i=0;i<ItemCategories.Length;i++)
            {
                string category=ItemCategories[i];
                var catRect=new Rect(18+i*(catW+catGap),catY,catW,28);
                if(FitButton(catRect,category,_itemCategory==category?_tabActiveStyle:_tabStyle))
                {
                    _itemCategory=category;
                    _scroll=Vector2.zero;
                }
            }
            GUI.Label(new Rect(18,158,Mathf.Max(120,width-175),24),MSLoc.T("storage_help"));
            if(FitButton(new Rect(right-158,155,158,28),"Sync Stacks",_button))
            {
                // SyncStacks returns the freed slot count and reports skipped units through its
                // out value.
                int freed=StorageNetwork.SyncStacks(_core,out int skipped);
                RefreshCache(true);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,$"Sync Stacks: freed {freed} slots"+(skipped>0?$"; skipped {skipped} unsafe unit(s)":"")+".");
            }
            listTop=188;
        }
        else if(_craftingTab)
        {
            GUI.Label(new Rect(18,124,width,24),MSLoc.T("crafting_help"));
        }

        if(_craftingTab)
        {
            DrawCrafting();
            float closeW=Mathf.Clamp(width*.19f,120,160);
            float resetW=Mathf.Clamp(_button.CalcSize(new GUIContent(MSLoc.T("reset_ui"))).x+28,120,210);
            float closeX=right-closeW;
            float resetX=closeX-8-resetW;
            GUI.Label(new Rect(18,footerY+6,Mathf.Max(80,resetX-26),24),MSLoc.T("crafting_footer"));
            if(FitButton(new Rect(resetX,footerY,resetW,32),MSLoc.T("reset_ui"),_button))ResetWindowLayout();
            if(FitButton(new Rect(closeX,footerY,closeW,32),MSLoc.T("close"),_button))Close();
            return;
        }
        if(_upgradeTab)
        {
            DrawUpgrade();
            float closeW=Mathf.Clamp(width*.19f,120,160);
            float resetW=Mathf.Clamp(_button.CalcSize(new GUIContent(MSLoc.T("reset_ui"))).x+28,120,210);
            float closeX=right-closeW;
            float resetX=closeX-8-resetW;
            if(FitButton(new Rect(resetX,footerY,resetW,32),MSLoc.T("reset_ui"),_button))ResetWindowLayout();
            if(FitButton(new Rect(closeX,footerY,closeW,32),MSLoc.T("close"),_button))Close();
            return;
        }

        var items=_cachedItems.Where(MatchesItemCategory).Where(x=>string.IsNullOrWhiteSpace(_search)||x.DisplayName.IndexOf(_search,StringComparison.OrdinalIgnoreCase)>=0).ToList();
        // Details panel width is 28% of the window, clamped to 180..240. Slots step 102 px across
        // and 94 px down; columns are floor((grid width − 14) / 102), at least 2. A 566 px grid
        // gives 5 columns, and 23 items need 5 rows.
        float detailsW=Mathf.Clamp(_window.width*.28f,180,240);
        float detailsGap=18;
        float gridW=Mathf.Max(210,width-detailsW-detailsGap);
        int columns=Math.Max(2,Mathf.FloorToInt((gridW-14)/102));
        int rows=(items.Count+columns-1)/columns;
        _hoveredItem=null;
        float listBottom=footerY-10;
        float listH=Mathf.Max(150,listBottom-listTop);
        var gridRect=new Rect(18,listTop,gridW,listH);
        var detailsRect=new Rect(18+gridW+detailsGap,listTop,detailsW,listH);
        // A press outside the grid clears the slot flag, so its later release can still deposit.
        if(Event.current.type==EventType.MouseDown&&!gridRect.Contains(Event.current.mousePosition))_storageMouseStartedOnSlot=false;
        // Mouse-up over the grid deposits the cursor item only when the press did not begin on a
        // slot; the flag is reset either way.
        if(Event.current.type==EventType.MouseUp)
        {
            bool startedOnSlot=_storageMouseStartedOnSlot;
            _storageMouseStartedOnSlot=false;
            if(!startedOnSlot&&gridRect.Contains(Event.current.mousePosition))TryDepositCursorItem();
        }
        float contentW=Mathf.Max(gridW-22,columns*102);
        _scroll=GUI.BeginScrollView(gridRect,_scroll,new Rect(0,0,contentW,Math.Max(listH-10,rows*94)));
        for(int i=0;i<items.Count;i++)
        {
            var item=items[i];
            int col=i%columns;
            int row=i/columns;
            var slot=new Rect(col*102,row*94,96,88);
            GUI.Box(slot,"",_slotStyle);
            // A left press on a slot starts a storage drag; removing focus from the search field
            // stops typing from continuing after the press.
            if(slot.Contains(Event.current.mousePosition)&&Event.current.type==EventType.MouseDown&&Event.current.button==0)
            {
                bool shift=Event.current.shift;
                GUI.FocusControl(null);
                StartStorageDrag(item,shift);
                Event.current.Use();
            }
            if(item.Icon!=null&&item.Icon.texture!=null)
            {
                var rr=item.Icon.textureRect;var tt=item.Icon.texture;
                var uv=new Rect(rr.x/tt.width,rr.y/tt.height,rr.width/tt.width,rr.height/tt.height);
                GUI.DrawTextureWithTexCoords(new Rect(slot.x+28,slot.y+18,40,40),tt,uv,true);
            }
            // Count label shrinks its font down to 10 until it fits the 86 px width.
            var countStyle=new GUIStyle(GUI.skin.label){alignment=TextAnchor.UpperRight,wordWrap=false,clipping=TextClipping.Clip,fontSize=GUI.skin.label.fontSize>0?GUI.skin.label.fontSize:14};
            string countText=$"{item.Count}x";
            var countRect=new Rect(slot.x+4,slot.y+1,86,20);
            while(countStyle.fontSize>10&&countStyle.CalcSize(new GUIContent(countText)).x>countRect.width)countStyle.fontSize--;
            GUI.Label(countRect,countText,countStyle);
            var nameStyle=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,wordWrap=true,clipping=TextClipping.Clip,fontSize=GUI.skin.label.fontSize>0?GUI.skin.label.fontSize:14};
            string nameText=item.DisplayName??string.Empty;
            var nameRect=new Rect(slot.x+4,slot.y+56,88,29);
            while(nameStyle.fontSize>10&&nameStyle.CalcHeight(new GUIContent(nameText),nameRect.width)>nameRect.height)nameStyle.fontSize--;
            if(nameStyle.CalcHeight(new GUIContent(nameText),nameRect.width)>nameRect.height&&nameText.Length>3)
            {
                string cut=nameText;
                while(cut.Length>3&&nameStyle.CalcHeight(new GUIContent(cut+"…"),nameRect.width)>nameRect.height)cut=cut.Substring(0,cut.Length-1);
                nameText=cut+"…";
            }
            GUI.Label(nameRect,nameText,nameStyle);
            // Hover test uses scroll-local coordinates, and the details panel is drawn after the
            // scroll view closes.
            if(slot.Contains(Event.current.mousePosition))_hoveredItem=item;
        }
        GUI.EndScrollView();
        DrawItemDetailsPanel(_hoveredItem,detailsRect);
        float storageCloseW=Mathf.Clamp(width*.19f,120,160);
        float storageResetW=Mathf.Clamp(_button.CalcSize(new GUIContent(MSLoc.T("reset_ui"))).x+28,120,210);
        float storageCloseX=right-storageCloseW;
        float storageResetX=storageCloseX-8-storageResetW;
        GUI.Label(new Rect(18,footerY+6,Mathf.Max(80,storageResetX-26),24),MagicStoragePlugin.RepairOnDeposit.Value?MSLoc.T("repair_on"):MSLoc.T("repair_off"));
        if(FitButton(new Rect(storageResetX,footerY,storageResetW,32),MSLoc.T("reset_ui"),_button))ResetWindowLayout();
        if(FitButton(new Rect(storageCloseX,footerY,storageCloseW,32),MSLoc.T("close"),_button))Close();
        // The Repaint pass draws the report last, on top; when it is closed but has entries, a
        // button above the footer reopens it.
        if(_depositReportOpen&&Event.current.type==EventType.Repaint)DrawDepositReport();
        else if(_depositReport!=null&&_depositReport.Entries.Count>0)
        {
            if(FitButton(new Rect(18,footerY-29,160,26),"Deposit Report",_button))_depositReportOpen=true;
        }
        // Keep clicks inside the window from reaching the game.
        if(new Rect(0,46,_window.width,Mathf.Max(0,_window.height-46)).Contains(Event.current.mousePosition)&&(Event.current.type==EventType.MouseDown||Event.current.type==EventType.MouseUp))Event.current.Use();
    }

    /// <summary>
    /// Closes itself when no report exists. The box is at most 635x420 and centred in the window.
    /// Failed entries are listed before protected ones, each in a 66 px row with a wrapped reason.
    /// </summary>
    private void DrawDepositReport()
    {
        if(_depositReport==null){_depositReportOpen=false;return;}
        float w=Mathf.Min(_window.width-36,635);
        float h=Mathf.Min(_window.height-120,420);
        var box=new Rect((_window.width-w)*.5f,(_window.height-h)*.5f,w,h);
        GUI.Box(box,"",_panelStyle??GUI.skin.box);
        GUI.Label(new Rect(box.x+14,box.y+10,w-125,28),"Deposit All — complete report",_title);
        if(FitButton(new Rect(box.x+w-95,box.y+9,80,28),"Close",_button))_depositReportOpen=false;
        string summary=$"Stored {_depositReport.Moved} items  |  "+$"Failed {_depositReport.FailedStacks} stack(s)  |  "+$"Protected {_depositReport.ProtectedStacks} stack(s)";
        GUI.Label(new Rect(box.x+14,box.y+44,w-28,24),summary);
        // The second line tells whether the run stopped early or explains what "protected" means.
        if(_depositReport.StoppedForSafety)GUI.Label(new Rect(box.x+14,box.y+69,w-28,23),"STOPPED: an uncertain transfer was detected; check the log before retrying.");
        else GUI.Label(new Rect(box.x+14,box.y+69,w-28,23),"Protected = equipped / hotbar / favourite; not a failed transfer.");
        var failedEntries=_depositReport.Entries.Where(x=>!x.Protected).ToList();
        var protectedEntries=_depositReport.Entries.Where(x=>x.Protected).ToList();
        var entries=failedEntries.Concat(protectedEntries).ToList();
        float listY=box.y+100;
        float listH=Mathf.Max(75,box.height-113);
        float listW=box.width-28;
        _depositReportScroll=GUI.BeginScrollView(new Rect(box.x+14,listY,listW,listH),_depositReportScroll,new Rect(0,0,listW-24,Mathf.Max(listH,entries.Count*66f+8)));
        for(int i=0;i<entries.Count;i++)
        {
            var entry=entries[i];
            float y=i*66f;
            GUI.Label(new Rect(3,y+2,listW-36,23),$"{(entry.Protected?"PROTECTED":"FAILED")} — {entry.Item} x{entry.Amount}");
            var reasonStyle=new GUIStyle(GUI.skin.label){wordWrap=true,fontSize=11};
            GUI.Label(new Rect(3,y+24,listW-36,39),entry.Reason,reasonStyle);
        }
        GUI.EndScrollView();
        // Clicks inside the box are consumed; in the input pass this runs before the tab row and
        // grid, so they never receive them.
        if(box.Contains(Event.current.mousePosition)&&(Event.current.type==EventType.MouseDown||Event.current.type==EventType.MouseUp))Event.current.Use();
    }

    /// <summary>
    /// One storage row per shared name: Name is the grouping key, Count the network total, Icon the
    /// first icon found and Sample the first item found.
    /// </summary>
    private sealed class ItemSummary
    {
        public string Name;
        public string DisplayName;
        public int Count;
        public Sprite Icon;
        public ItemDrop.ItemData Sample;
    }

    /// <summary>
    /// Pairs a live player inventory item, which UpgradeItem changes in place, with the recipe
    /// whose requirements price its next quality.
    /// </summary>
    private sealed class UpgradeEntry
    {
        public ItemDrop.ItemData Item;
        public Recipe Recipe;
    }
}
