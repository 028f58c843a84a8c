/*
 * Checks the main-menu button the plug-in adds and the skipping of the intro video. Menu builds a
 * FejdStartup while it is asleep and gives it a list of two buttons whose clicks count into
 * ownClicks. Only then does it activate the menu, so the plug-in sees a finished list. The video
 * test clears CinematicsManager's static played list first, because it asserts on that list's
 * order.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MenuTests : HostTest
{
    /// <summary>
    /// Counts clicks on the menu's own buttons, to show that the added button never fires them.
    /// </summary>
    private int ownClicks;

    private FejdStartup Menu()
    {
        FejdStartup menu = Asleep<FejdStartup>();
        menu.m_menuList = new GameObject("MenuList");
        menu.m_menuList.transform.SetParent(menu.transform);
        foreach (string label in new[] { "Start game", "Settings" })
        {
            Button button = new GameObject(label, typeof(Button)).GetComponent<Button>();
            button.transform.SetParent(menu.m_menuList.transform);
            new GameObject("Text", typeof(TMP_Text)).transform.SetParent(button.transform);
            button.GetComponentInChildren<TMP_Text>(true).text = label;
            button.onClick.AddListener(() => ownClicks++);
        }
        menu.gameObject.SetActive(true);
        return menu;
    }

    [Fact]
    public void ServerButtonJoinsTheConfiguredServer()
    {
        Set("ServerButton", "Password", "hunter2");
        FejdStartup menu = Menu();
        Transform first = menu.m_menuList.transform.GetChild(0);
        // Three children: the two built in Menu, plus the added button placed first.
        Assert.Equal(3, menu.m_menuList.transform.childCount);
        Assert.Equal("IxtalixServerButton", first.gameObject.name);
        Assert.Equal("Ixtalix Server", first.GetComponentInChildren<TMP_Text>(true).text);

        first.GetComponent<Button>().onClick.Invoke();
        // Exactly one join request is expected, carrying the password set at the start of the
        // test.
        Assert.Equal(("127.0.0.1:2456", "hunter2"), Assert.Single(menu.m_joinRequests));
        Assert.Equal(0, ownClicks);
        menu.m_menuList.transform.GetChild(1).GetComponent<Button>().onClick.Invoke();
        Assert.Equal(1, ownClicks);
        Assert.Single(menu.m_joinRequests);

        Set("ServerButton", "Enabled", false);
        // A fresh menu built with the setting off keeps only its own two buttons.
        Assert.Equal(2, Menu().m_menuList.transform.childCount);
    }

    [Fact]
    public void IntroVideoIsSkipped()
    {
        CinematicsManager.m_played.Clear();
        // ShowAtStart is refused while ShowOnce plays, and ShowOnce is the only entry recorded.
        Assert.False(CinematicsManager.Play(CinematicsManager.Settings.ShowAtStart));
        Assert.True(CinematicsManager.Play(CinematicsManager.Settings.ShowOnce));
        Assert.Equal(new[] { CinematicsManager.Settings.ShowOnce }, CinematicsManager.m_played);

        Set("General", "SkipIntroVideo", false);
        Assert.True(CinematicsManager.Play(CinematicsManager.Settings.ShowAtStart));
        Assert.Equal(CinematicsManager.Settings.ShowAtStart, CinematicsManager.m_played[1]);
    }
}
