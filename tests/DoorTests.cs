/*
 * Tests that doors within range of the player open as the player comes near and close again as the
 * player leaves. A door the player opened by hand stays open. A door needing a key item is left
 * shut. A destroyed door is dropped. Disabling the feature stops doors from opening.
 */
using UnityEngine;
using Xunit;

public class DoorTests : HostTest
{
    private static ZDO AddDoor(float x)
    {
        return Add("door", new Vector3(x, 0f, 0f), typeof(ZNetView), typeof(Door)).GetComponent<ZNetView>().GetZDO();
    }

    [Fact]
    public void LoadsWithTheSettingsFileAndOpensDoorsWithinItsRange()
    {
        Assert.Contains("Ixtalix v1.0.7 loaded.", LoadOutput);
        AddPlayer(Vector3.zero);
        // m_maxInteractDistance 5 times the file's RangeMultiplier 2.
        ZDO near = AddDoor(9f);
        // At 11 the door lies just beyond the range of 10.
        ZDO far = AddDoor(11f);
        Run(0.3f);
        Assert.Equal(1, near.GetInt("state"));
        Assert.Equal(0, far.GetInt("state"));
    }

    [Fact]
    public void DoorRules()
    {
        Player player = AddPlayer(new Vector3(-50f, 0f, 0f));
        ZDO door = AddDoor(0f);
        ZDO openedByHand = AddDoor(3f);
        openedByHand.Set("state", 1);
        GameObject keyDoor = Add("door", new Vector3(1f, 0f, 0f), typeof(ZNetView), typeof(Door));
        keyDoor.GetComponent<Door>().m_keyItem = new GameObject("key").AddComponent<ItemDrop>();
        // The player starts 50 away, so every door is seen closed or open before the player
        // arrives.
        Run(0.3f);

        player.transform.position = Vector3.zero;
        Run(0.15f);
        Assert.Equal(1, door.GetInt("state"));
        Assert.Equal(1, openedByHand.GetInt("state"));
        Assert.Equal(0, keyDoor.GetComponent<ZNetView>().GetZDO().GetInt("state"));

        player.transform.position = new Vector3(-50f, 0f, 0f);
        Run(0.15f);
        // Leaving closes the door opened on approach but not the one already open beforehand.
        Assert.Equal(0, door.GetInt("state"));
        Assert.Equal(1, openedByHand.GetInt("state"));

        // A tracked door that is destroyed is dropped on the next check.
        Object.Destroy(keyDoor);
        Run(0.3f);
        Set("General", "Enabled", false);
        player.transform.position = Vector3.zero;
        Run(0.3f);
        Assert.Equal(0, door.GetInt("state"));
    }
}
