/*
 * Checks the app end to end through the shared AppFixture. Each test first calls Ready to restore
 * the known state. It then drives the app as the parent would, through App.Send, or as the user
 * would, through taps, drags, typing and back presses. Most checks poll with Until, since loads
 * and refreshes end on later frames. The checks read the scene by name through the fixture's
 * static helpers and inspect AppManager's data. Tests that change shared state, such as the
 * platform interface or the toast time, set it back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using ChildAPP.Controller;
using ChildAPP.Manager;
using ChildAPP.Model;
using ChildAPP.View;
using Example;
using UnityEngine;
using VELTALIX;
using Xunit;
using ZALRIZA;
using static AppFixture;

/// <summary>The app as a whole and the rules it rests on, driven as the parent app and the user would.</summary>
[Collection("App")]
public class AppTests
{
    readonly AppFixture f;
    ExampleApp App => f.App;

    // Each test starts with f.Ready(), whose frames also make the test's thread the main thread
    // (and its synchronization context the player's, which xunit replaces before the test runs).
    public AppTests(AppFixture fixture) { f = fixture; }

    [Fact]
    public void StartUpInitsTheAppAndTellsTheParent()
    {
        f.Ready();
        Assert.True(f.Logged("SystemInfos :\nplatform:Android"));
        Assert.IsType<AndroidPlatformInterface>(AppManager.PlatformInterface);
        Assert.Same(GameObject.Find("PlatForm").GetComponent<AndroidPlatformInterface>(), AppManager.PlatformInterface);
        Assert.Same(UnityEngine.Object.FindObjectOfType<PetCtrl>(), AppManager.PetCtrl);
        Assert.Same(UnityEngine.Object.FindObjectOfType<UICtrl>(), AppManager.UICtrl);
        // The cached lists of the earlier run were read before the controllers started.
        Assert.True(f.Logged("读取PetInfoList") && f.Logged("读取PropList"));
        // Polled because the old cache file may be removed after init ends.
        Until(() => !File.Exists(f.OldCacheFile));
        Assert.True(File.Exists(f.NewCacheFile));
        // The parent's first two calls must be runOnUiThread and then unityInitFinish, made on its
        // UI thread.
        Assert.Equal(new[] { "runOnUiThread", "unityInitFinish (UI thread)" }, App.Parent.Calls.Take(2));
        Assert.True(f.Logged("AssetGroupChecked"));
        // Off Android no platform interface is set; the cached lists are then left unread.
        var android = AppManager.PlatformInterface;
        AppManager.PlatformInterface = null;
        // ReadData is private, so it is reached through reflection. The test passes as long as
        // Invoke does not throw with no platform interface set. The finally block restores the
        // Android one for the later tests.
        try { typeof(AppManager).GetMethod("ReadData", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
        finally { AppManager.PlatformInterface = android; }
    }

    [Fact]
    public void ParentDataIsSortedCachedAndRefreshesTheControllers()
    {
        f.Ready();
        // Sorted by mapNumber: the fixture sent M02, M01, M03.
        Assert.Equal(new[] { "M01", "M02", "M03" }, AppManager.Appdata.PetInfoList.Select(p => p.mapNumber));
        Assert.Equal(new[] { "Table", "Lamp", "Bowl" }, AppManager.Appdata.PropList.allProp.Select(p => p.name));
        Assert.Equal(PetList, File.ReadAllText(Path.Combine(Application.persistentDataPath, "PetInfoList.json")));
        Assert.Equal(PropList, File.ReadAllText(Path.Combine(Application.persistentDataPath, "PropList.json")));
        Assert.Equal("Mimi", AppManager.Appdata.studentPet.petInfo.nickName);
        // A refresh that throws (no water list) does not stop the later ones.
        App.Send("GetStudentHealthRecord", "{\"water\":null}");
        App.Wait(0.1f);
        App.Send("GetStudentHealthRecord", "{\"water\":[\"09:00\"]}");
        Until(() => Count("Drop") == 1);
        // Lists that do not parse are not cached: the next start reads the last good ones.
        App.Send("GetPetList", "[{\"petId\":");
        App.Send("GetPropDataList", "{\"allProp\":");
        Assert.Equal(PetList, File.ReadAllText(Path.Combine(Application.persistentDataPath, "PetInfoList.json")));
        Assert.Equal(PropList, File.ReadAllText(Path.Combine(Application.persistentDataPath, "PropList.json")));
        // Clears any toasts these bad payloads raised, so the next test starts with none.
        f.CloseToasts();
    }

    [Fact]
    public void MyPetShowsMapPetWaterPropsAndNickname()
    {
        f.Ready();
        // The cat's map is M01.
        Assert.Equal("bg_M01", Sprite("BG"));
        var pet = ExampleApp.Pet;
        Assert.Equal("ModelHolder", pet.transform.parent.name);
        Assert.Equal("PetRoot(Clone)", pet.transform.root.name);
        // Drop4 and Drop5 are looked up too, to prove only three drops exist.
        Assert.Equal(new[] { "Drop1", "Drop2", "Drop3" }, Enumerable.Range(1, 5).Select(i => Active("Drop" + i)?.name).Where(n => n != null));
        // The M01 props in their slots, with their web images (the default sprite if they fail).
        Assert.Null(Active("1"));
        Assert.NotNull(Sprite("2"));
        // The bowl's image is requested by its URL with a resize suffix appended.
        Assert.True(f.Logged("Load ResourcesAsync:prop/bowl.png?x-oss-process=image/resize,p_90"));
        // The nickname field is centred on the pet to one decimal place and sits more than 100
        // units above it.
        Assert.Equal(ExampleApp.PetPoint.x, Field.transform.position.x, 1);
        Assert.True(Field.transform.position.y > ExampleApp.PetPoint.y + 100);
        // A new load shows the loading icon until it ends.
        App.Send("SetMode", "MyPet");
        // Checked right after Send, before any frame runs, so the icon appears as the load starts.
        Assert.NotNull(Active("LoadingIcon"));
        Until(() => Active("LoadingIcon") == null && ExampleApp.Pet != null);
    }

    [Fact]
    public void HistoryListsThePetsAndShowsTheChosenOne()
    {
        f.Ready();
        App.Send("SetMode", "HistoryPet");
        Until(() => Active("Item", 2) != null && ExampleApp.Pet != null);
        // Items are listed as the current pet (M01) first, then the history in the order sent:
        // petId 3 (M03), then petId 2 (M02).
        Assert.Equal(new[] { "bg_M01", "bg_M03", "bg_M02" }, new[] { 0, 1, 2 }.Select(i => Active("Item", i).transform.Find("BG").GetComponent<UnityEngine.UI.Image>().sprite.name));
        Assert.NotNull(Active("Item", 1).transform.Find("Pet").GetComponent<UnityEngine.UI.Image>().sprite);
        Assert.True(Active("Item").GetComponent<UnityEngine.UI.Toggle>().isOn);
        Assert.Equal("昵称: Mimi", Text("Name"));
        Assert.Equal("Cat(Clone)", ExampleApp.Pet.name);
        // Item 2 is petId 2, named Rex, so the dog replaces the cat and its texts and M02
        // background appear.
        App.Click("Item", 2);
        Until(() => ExampleApp.Pet?.name == "Dog(Clone)");
        Assert.Equal(new[] { "昵称: Rex", "等级: Lv 2", "领养时间: 2023-01-15" }, new[] { "Name", "Level", "Time" }.Select(Text));
        // Choosing item 2 switched the first item's toggle off, as toggles in one group do.
        Assert.False(Active("Item").GetComponent<UnityEngine.UI.Toggle>().isOn);
        Assert.Equal("bg_M02", Sprite("BG"));
        // History mode shows no nickname field.
        Assert.Null(Field);
    }

    /// <summary>
    /// A page with no code of its own, registered below as a placeholder prefab under
    /// "UI/PendingPage".
    /// </summary>
    class PendingPage : BaseUI { }

    [Fact]
    public void PageClosedWhileLoadingIsNotBuilt()
    {
        f.Ready();
        Host.Assets(() => UnityEngine.Resources.Register("UI/PendingPage", Placeholders.UI("PendingPage", null)));
        var closed = AppManager.UICtrl.ShowUI<PendingPage>();
        AppManager.UICtrl.CloseUI<PendingPage>();
        // The first request is closed before its prefab has loaded; the second request must get
        // the page once the load ends.
        var page = AppManager.UICtrl.ShowUI<PendingPage>();
        Until(() => page.gameObject != null);
        // The extra 0.2 s gives the closed request time to be built, had the app wrongly done so.
        App.Wait(0.2f);
        Assert.Null(closed.gameObject);
        AppManager.UICtrl.CloseUI<PendingPage>();
        // Shown again from the loaded prefab, it is built at once.
        Assert.NotNull(AppManager.UICtrl.ShowUI<PendingPage>().gameObject);
        AppManager.UICtrl.CloseUI<PendingPage>();
    }

    [Fact]
    public void NicknameKeepsLettersAndDigitsAndGoesToTheParent()
    {
        f.Ready();
        App.Type("Bob_1 !");
        // The space, underscore and "!" are dropped as they are typed.
        Assert.Equal("Bob1", Field.text);
        App.Parent.WaitIdle();
        // The new name reaches the parent on its UI thread and is stored in AppManager's data.
        Assert.Equal("changeNickName Bob1 (UI thread)", App.Parent.Calls.Last());
        Assert.Equal("Bob1", AppManager.Appdata.studentPet.petInfo.nickName);
    }

    [Fact]
    public void NicknameUnchangedOrEmptySendsNothing()
    {
        f.Ready();
        int calls = App.Parent.Calls.Length;
        // The first entry equals the current name and the second leaves only dropped characters,
        // an empty name, so the parent gets no call.
        App.Type("Mimi");
        App.Type("_-!");
        App.Parent.WaitIdle();
        Assert.Equal(calls, App.Parent.Calls.Length);
        Assert.Equal("Mimi", AppManager.Appdata.studentPet.petInfo.nickName);
    }

    [Fact]
    public void TapPlaysATriggerAndItsSoundOnlyWhileThePetRests()
    {
        f.Ready();
        // Waits until the animator is in neither trigger state, that is, at rest.
        Until(() => !ExampleApp.Pet.animator.GetCurrentAnimatorStateInfo(0).IsName("jump") && !ExampleApp.Pet.animator.GetCurrentAnimatorStateInfo(0).IsName("wave"));
        App.Tap(ExampleApp.PetPoint);
        var animator = ExampleApp.Pet.animator;
        var trigger = animator.lastTrigger;
        Assert.Contains(trigger, new[] { "jump", "wave" });
        Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName(trigger));
        var sound = AudioMgr.Instance.s_asSoundEffect;
        Assert.True(sound.isPlaying);
        // The sound clip is named after the pet's model and the trigger, as in "cat_jump".
        Assert.Equal("cat_" + trigger, sound.clip.name);
        // A tap while the trigger plays is ignored: its state runs on instead of starting again.
        App.Wait(0.2f);
        var played = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
        App.Tap(ExampleApp.PetPoint);
        // Time in the trigger's state kept growing after the second tap, so the state was not
        // restarted.
        Assert.True(animator.GetCurrentAnimatorStateInfo(0).normalizedTime > played);
        // A reset sends the pet back to its resting (idle) state.
        ExampleApp.Pet.ResetAnimator();
        Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName(animator.restState));
    }

    [Fact]
    public void DragStartingOnThePetTurnsItAboutY()
    {
        f.Ready();
        var pet = ExampleApp.Pet.transform;
        float before = pet.eulerAngles.y;
        App.Drag(new Vector2(100, 1800), new Vector2(400, 1800));
        // A drag that starts away from the pet leaves the Y angle unchanged to three decimal
        // places.
        Assert.Equal(before, pet.eulerAngles.y, 3);
        App.Drag(ExampleApp.PetPoint, ExampleApp.PetPoint + new Vector2(300, 0));
        // The angle change is wrapped into -180..180: from 10° to 350° gives (340 + 540) % 360 -
        // 180 = -20.
        float turned = (pet.eulerAngles.y - before + 540) % 360 - 180;
        // A drag of 300 to the right turns the pet by at least 5° in the negative direction about
        // Y, while X stays 0.
        Assert.InRange(turned, -180, -5);
        Assert.Equal(0, pet.eulerAngles.x, 3);
    }

    [Fact]
    public void AlertsShowAsToastsAndBackClosesTheEarliestShown()
    {
        f.Ready();
        f.CloseToasts();
        App.Send("GetStudentHealthRecord", "{\"water\":3}");
        App.Send("GetStudentPetInfo", "[1]");
        var toasts = Toasts();
        Assert.Equal(2, toasts.Length);
        // A number as the water payload and an array as the pet info each fail to parse, and each
        // error shows as a red toast.
        Assert.All(toasts, t => Assert.StartsWith("<color=red>LitJson.JsonException: ", t));
        App.Button("Cancel");
        // Back closes the toast shown first.
        Assert.Equal(new[] { toasts[1] }, Toasts());
        App.Button("Cancel");
        Assert.Empty(Toasts());
        // Expired toasts hide and are reused.
        var box = UnityEngine.Object.FindObjectOfType<MessageBox>();
        // Shortened so the toast expires quickly, and set back to 3 in finally.
        box.showTime = 0.1f;
        try
        {
            AppManager.AlertMessage(HttpStatusCode.OK, "first");
            int made = box.transform.childCount;
            Until(() => Toasts().Length == 0);
            AppManager.AlertMessage(HttpStatusCode.OK, "second");
            Assert.Equal(new[] { "second" }, Toasts());
            // The second toast reuses the expired one's object, so the box gains no child.
            Assert.Equal(made, box.transform.childCount);
        }
        finally { box.showTime = 3; }
        f.CloseToasts();
    }

    [Fact]
    public void BackWithNoToastDoesNothing()
    {
        f.Ready();
        f.CloseToasts();
        App.Button("Cancel");
        App.Button("Cancel");
        Assert.Empty(Toasts());
        Assert.NotNull(ExampleApp.Pet);
    }

    class Thrower : MonoBehaviour
    {
        void Update()
        {
            // Destroying its own object first keeps later frames from throwing again, so one toast
            // results.
            Destroy(gameObject);
            throw new InvalidOperationException("thrown in Update");
        }
    }

    [Fact]
    public void ExceptionLoggedAfterInitShowsAsRedToast()
    {
        f.Ready();
        f.CloseToasts();
        new GameObject("Thrower", typeof(Thrower));
        Host.Frame();
        // The toast holds the exception type and message, then the stack line of the throwing
        // Update.
        Assert.StartsWith("<color=red>System.InvalidOperationException: thrown in Update\nAppTests+Thrower:Update", Toasts().Single());
        f.CloseToasts();
    }

    [Fact]
    public void HandleWebMessageCodesAndCustomMessages()
    {
        f.Ready();
        f.CloseToasts();
        var custom = new Dictionary<int, string> { [500] = "custom 500", [200] = "custom 200" };
        // Codes 200 and 201 show no toast; only 200 counts as success.
        Assert.True(AppManager.HandleWebMessage(new ResponseData<object>(200, "ok")));
        Assert.False(AppManager.HandleWebMessage(new ResponseData<object>(201, "created")));
        Assert.Empty(Toasts());
        Assert.True(AppManager.HandleWebMessage(new ResponseData<object>(200, "saved"), true));
        // An empty message with code 404 shows the code and its HttpStatusCode name.
        Assert.False(AppManager.HandleWebMessage(new ResponseData<object>(404, "")));
        // A custom text for the code replaces the message; HandleWebMessagee also shows the custom
        // text for 200.
        Assert.False(AppManager.HandleWebMessage(new ResponseData<object>(500, "server"), false, custom));
        Assert.True(AppManager.HandleWebMessagee(new ResponseData<object>(200, ""), custom));
        Assert.Equal(new[] { "saved", "404:NotFound", "custom 500", "custom 200" }, Toasts());
        f.CloseToasts();
    }

    [Fact]
    public void AlertMessageTimeoutAndNetworkTexts()
    {
        f.Ready();
        f.CloseToasts();
        // Code 0 prefixes its message with "网络异常", a message containing "TIMEOUT" becomes "网络超时",
        // and a 500 with no message shows nothing.
        AppManager.AlertMessage(0, "Connection refused");
        AppManager.AlertMessage(HttpStatusCode.OK, "Request TIMEOUT after 10s");
        AppManager.AlertMessage(HttpStatusCode.InternalServerError, "");
        Assert.Equal(new[] { "网络异常\nConnection refused", "网络超时" }, Toasts());
        f.CloseToasts();
    }

    [Fact]
    public void SetModeParsesIgnoringCaseAndFallsBackToMyPet()
    {
        f.Ready();
        // Mode names are parsed ignoring case; an unknown name falls back to MyPet.
        App.Send("SetMode", "historypet");
        Assert.Equal(PetMode.HistoryPet, AppManager.Mode);
        App.Send("SetMode", "Sideways");
        Assert.Equal(PetMode.MyPet, AppManager.Mode);
    }

    [Fact]
    public void EmptyAndNullPayloadsGiveEmptyData()
    {
        f.Ready();
        App.Send("GetStudentHealthRecord", "null");
        // A "null" water list still shows the plant, just with no drops.
        Until(() => Active("WaterPlant") != null && Count("Drop") == 0);
        App.Send("GetPetList", "");
        // An empty string and "null" both give empty lists and leave the cached pet list as it
        // was.
        App.Send("GetPropDataList", "null");
        Assert.Empty(AppManager.Appdata.PetInfoList);
        Assert.Empty(AppManager.Appdata.PropList.allProp);
        Assert.Equal(PetList, File.ReadAllText(Path.Combine(Application.persistentDataPath, "PetInfoList.json")));
        App.Send("GetStudentPetInfo", "");
        // Empty pet info clears petInfo, and the shown pet is then removed.
        Assert.Null(AppManager.Appdata.studentPet.petInfo);
        Until(() => ExampleApp.Pet == null);
    }

    [Fact]
    public void PropsOfOtherMapsAreLeftOutAndWaterMinusOneHidesThePlant()
    {
        f.Ready();
        App.Send("SetMode", "HistoryPet");
        // History mode shows its info panel and hides the plant and the props.
        Until(() => Active("PetInfoUI2") != null && Active("WaterPlant") == null && Active("Props") == null);
        App.Send("SetMode", "MyPet");
        // Pet 2 (map M02) is sent with the bowl moved to M02, so only slot 3 (the bowl) appears;
        // the lamp (M01) and table (M03) are left out.
        App.Send("GetStudentPetInfo", "{\"petInfo\":{\"petId\":2,\"nickName\":\"Rex\"},\"prop\":" + Props.Replace("bowl.png\",\"mapNumber\":\"M01", "bowl.png\",\"mapNumber\":\"M02") + "}");
        Until(() => ExampleApp.Pet?.name == "Dog(Clone)" && Active("WaterPlant") != null && Active("3") != null);
        Assert.Null(Active("1"));
        Assert.Null(Active("2"));
    }
}
