/*
 * Checks tailwind, ship claiming and sail hiding by building networked ships and stepping frames.
 * AddShip adds the environment manager only once per test, then sets the ship's heading and its
 * network owner. A ship owned by 1 is the local case and a ship owned by 99 is the foreign one.
 * Boarding is simulated by putting the local player next to a ship and running 0.2 seconds of
 * frames.
 */
using UnityEngine;
using Xunit;

public class SailingTests : HostTest
{
    private static Ship AddShip(Vector3 position, float heading, long owner = 1)
    {
        // Several ships in one test share the single EnvMan.
        if (EnvMan.instance == null)
        {
            Add("_GameMain", Vector3.zero, typeof(EnvMan));
        }
        GameObject go = Add("VikingShip", position, typeof(ZNetView), typeof(Ship));
        go.transform.rotation = Quaternion.Euler(0f, heading, 0f);
        // The default owner is 1; passing 99 gives a ship the tests treat as someone else's.
        go.GetComponent<ZNetView>().GetZDO().SetOwner(owner);
        go.GetComponent<Ship>().m_sailForceFactor = 0f;
        return go.GetComponent<Ship>();
    }

    private static Renderer AddSail(Ship ship)
    {
        ship.m_sailObject = new GameObject("sail", typeof(MeshRenderer));
        ship.m_sailObject.transform.SetParent(ship.transform);
        ship.m_sailCloth = new GameObject("cloth", typeof(MeshRenderer));
        ship.m_sailCloth.transform.SetParent(ship.m_sailObject.transform);
        foreach (Renderer r in ship.m_sailObject.GetComponentsInChildren<Renderer>())
        {
            // Each renderer gets its own material, so alpha can be read per ship.
            r.sharedMaterial = new Material();
        }
        return ship.m_sailCloth.GetComponent<Renderer>();
    }

    [Fact]
    public void TailwindGivesAnOwnedShipTheFullSailForceOnAnyHeading()
    {
        Ship behind = AddShip(new Vector3(100f, 0f, 0f), 0f);
        Ship intoWind = AddShip(new Vector3(200f, 0f, 0f), 180f);
        Ship othersIntoWind = AddShip(new Vector3(300f, 0f, 0f), 180f, owner: 99);
        // Headings 0 and 180 face opposite ways, yet both ships owned by 1 are expected to get the
        // full factor of 10. The ship owned by 99 gets none.
        foreach (Ship ship in new[] { behind, intoWind, othersIntoWind })
        {
            ship.m_sailForceFactor = 10f;
        }
        PlayerLoop.RunFrame();
        Assert.Equal(10f, behind.m_sailForce.magnitude, 3);
        Assert.Equal(10f, intoWind.m_sailForce.magnitude, 3);
        Assert.Equal(0f, othersIntoWind.m_sailForce.magnitude, 3);

        Set("Sailing", "TailwindEnabled", false);
        PlayerLoop.RunFrame();
        Assert.Equal(0f, intoWind.m_sailForce.magnitude, 3);
    }

    [Fact]
    public void BoardingClaimsTheShip()
    {
        Ship ship = AddShip(Vector3.zero, 0f, owner: 99);
        Player player = AddPlayer(new Vector3(1f, 0f, 0f));
        // The player stands one unit from the ship, and 0.2 seconds of frames is expected to move
        // ownership to this side.
        Run(0.2f);
        Assert.True(ship.IsOwner());

        Set("Sailing", "ClaimShipOwnership", false);
        Ship other = AddShip(new Vector3(50f, 0f, 0f), 0f, owner: 99);
        player.transform.position = new Vector3(51f, 0f, 0f);
        Run(0.2f);
        // With claiming off, the ship one unit from the moved player keeps owner 99.
        Assert.Equal(99, other.GetComponent<ZNetView>().GetZDO().GetOwner());
    }

    [Fact]
    public void HideSailKeyTogglesTheSailForEveryone()
    {
        Ship ship = AddShip(Vector3.zero, 0f);
        Renderer cloth = AddSail(ship);
        Renderer sail = ship.m_sailObject.GetComponent<Renderer>();
        Ship other = AddShip(new Vector3(50f, 0f, 0f), 0f);
        Renderer otherSail = AddSail(other);
        Player player = AddPlayer(Vector3.zero);
        Run(0.2f);

        // Only the boarded ship changes. Its sail and cloth drop to alpha 0.01 and the shared flag
        // is set, while the other ship stays at alpha 1.
        Press(KeyCode.H);
        Assert.Equal(0.01f, sail.material.color.a);
        Assert.Equal(0.01f, cloth.material.color.a);
        Assert.Equal(1f, otherSail.material.color.a);
        Assert.True(ship.GetComponent<ZNetView>().GetZDO().GetBool("ixtalix_sailhidden"));

        Press(KeyCode.H);
        Assert.Equal(1f, sail.material.color.a);
        Assert.False(ship.GetComponent<ZNetView>().GetZDO().GetBool("ixtalix_sailhidden"));

        // Hidden by another player before this one boards.
        other.GetComponent<ZNetView>().GetZDO().Set("ixtalix_sailhidden", true);
        // The flag was written straight into the ship's data. Moving aboard and stepping frames is
        // expected to hide the sail with no key press.
        player.transform.position = new Vector3(50f, 0f, 0f);
        Run(0.2f);
        Assert.Equal(0.01f, otherSail.material.color.a);
    }
}
