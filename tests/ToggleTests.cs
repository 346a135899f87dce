using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VanillaBarrelPlus.Barrel;
using Xunit;
using Object = UnityEngine.Object;

namespace VanillaBarrelPlus.Tests;

public class ToggleTests : WorldTest
{
    /// <summary>
    /// Searches inactive objects too and returns null when no Toggle exists, so Assert.Null means
    /// the checkbox is gone; a second Toggle would make SingleOrDefault throw.
    /// </summary>
    private static Toggle Checkbox() => Object.FindObjectsByType<Toggle>(FindObjectsInactive.Include, FindObjectsSortMode.None).SingleOrDefault();
    private static string Label() => Checkbox().GetComponentsInChildren<TMP_Text>(true)[0].text;

    [Fact]
    public void TheCheckboxWritesTheSettingFollowsTheWindowAndGoesWithIt()
    {
        Container barrel = World.SpawnBarrel();
        InventoryGui gui = InventoryGui.instance;
        gui.Show(World.Spawn(World.Chest).GetComponent<Container>());
        Assert.Null(Checkbox());

        gui.Show(barrel);
        Assert.Equal("Display contents", Label());
        Assert.False(Checkbox().isOn);
        // Ticking in the UI must write the barrel's ZDO bool, and a ZDO change made elsewhere must
        // reach the box within one 0.1 s frame.
        Checkbox().isOn = true;
        ZDO zdo = barrel.GetComponent<ZNetView>().GetZDO();
        Assert.True(zdo.GetBool(BarrelDisplayState.ZdoKey));
        zdo.Set(BarrelDisplayState.ZdoKey, false);
        EngineLoop.Step(0.1f);
        Assert.False(Checkbox().isOn);

        var panel = (RectTransform)gui.transform.Find("root/Container");
        Vector3 before = Checkbox().transform.localPosition;
        // Shifting the container panel by (50, -30) must move the checkbox by exactly the same
        // offset after a frame.
        panel.anchoredPosition += new Vector2(50f, -30f);
        EngineLoop.Step(0.1f);
        Assert.Equal(before + new Vector3(50f, -30f, 0f), Checkbox().transform.localPosition);

        gui.CloseContainer();
        Assert.Null(Checkbox());
        gui.Show(barrel);
        Assert.NotNull(Checkbox());
        gui.Hide();
        Assert.Null(Checkbox());
    }

    [Theory]
    [InlineData("Portuguese", "Mostrar conteúdo")]
    [InlineData("German", "Display contents")]
    public void TheLabelIsInTheSelectedLanguage(string language, string label)
    {
        global::Localization.instance.SetLanguage(language);
        InventoryGui.instance.Show(World.SpawnBarrel());
        Assert.Equal(label, Label());
    }

    [Fact]
    public void AlwaysDisplayTicksAndGreysTheCheckbox()
    {
        Set("AlwaysDisplayContents", true);
        InventoryGui.instance.Show(World.SpawnBarrel());
        Assert.True(Checkbox().isOn);
        Assert.False(Checkbox().interactable);
    }
}
