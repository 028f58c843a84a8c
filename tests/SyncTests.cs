/*
 * Checks that settings sent by a server override a client's local values only while the client is
 * connected. Net builds a ZNet in either role. ZRpc.Connect wires the two peers, so an RPC invoked
 * on one arrives on the other. OnNewConnection is called on each side. The second test skips the
 * server ZNet and sends a hand-built settings package straight to the client.
 */
using Ixtalix;
using UnityEngine;
using Xunit;

public class SyncTests : HostTest
{
    private static ZNet Net(bool server)
    {
        ZNet net = Add(server ? "_NetworkServer" : "_Network", Vector3.zero, typeof(ZNet)).GetComponent<ZNet>();
        net.m_isServer = server;
        return net;
    }

    [Fact]
    public void AClientUsesTheServersSettingsWhileConnected()
    {
        ZNet server = Net(true);
        ZNet client = Net(false);
        ZNetPeer serverSide = new ZNetPeer(), clientSide = new ZNetPeer();
        ZRpc.Connect(serverSide.m_rpc, clientSide.m_rpc);
        Set("MassFarming", "Range", 25f);
        Set("Sailing", "TailwindEnabled", false);
        // Values set before connecting are the ones expected to arrive. The changes made after
        // connecting are local, and the test expects the synced 25 and false to win over them.
        client.OnNewConnection(clientSide);
        server.OnNewConnection(serverSide);
        Set("MassFarming", "Range", 10f);
        Set("Sailing", "TailwindEnabled", true);
        Assert.Equal((25f, false), (IxtalixPlugin.MassFarmingRange.Value, IxtalixPlugin.TailwindEnabled.Value));

        Player player = AddPlayer(Vector3.zero);
        ItemDrop raspberry = ItemPrefab("Raspberry");
        foreach (float x in new[] { 0f, 20f })
        {
            // Bushes at 0 and 20 on the item layer. Both are picked only because range 25 applies;
            // 10 would leave the one at 20.
            GameObject bush = Add("RaspberryBush", new Vector3(x, 0f, 0f), typeof(Collider), typeof(Pickable));
            bush.layer = LayerMask.NameToLayer("item");
            bush.GetComponent<Pickable>().m_itemPrefab = raspberry.gameObject;
        }
        Input.SetKey(KeyCode.E, true);
        Call(player, "Interact", GameObject.Find("RaspberryBush"), false, false);
        Assert.Equal(2, player.GetInventory().CountItems("Raspberry"));

        // Destroying the client's ZNet ends the session, and the local 10 and true come back.
        Object.Destroy(client.gameObject);
        Assert.Equal((10f, true), (IxtalixPlugin.MassFarmingRange.Value, IxtalixPlugin.TailwindEnabled.Value));
    }

    [Fact]
    public void OnlySyncedSettingsTheClientKnowsAreTakenAndOnlyByAClient()
    {
        ZNet client = Net(false);
        ZNetPeer server = new ZNetPeer(), clientSide = new ZNetPeer();
        ZRpc.Connect(server.m_rpc, clientSide.m_rpc);
        client.OnNewConnection(clientSide);
        ZPackage package = new ZPackage();
        package.Write(3);
        foreach (string text in new[] { "Sailing", "HideSailKey", "J", "Sailing", "NoSuchKey", "1", "MassFarming", "Range", "30" })
        {
            package.Write(text);
        }
        server.m_rpc.Invoke("Ixtalix_SyncedValues", package);
        // The unknown key is ignored and Range becomes 30. HideSailKey stays H although J was
        // sent, so it is not a synced setting.
        Assert.Equal((KeyCode.H, 30f), (IxtalixPlugin.HideSailKey.Value.MainKey, IxtalixPlugin.MassFarmingRange.Value));

        client.m_isServer = true;
        // Once the same ZNet reports itself a server, the synced 30 stops applying.
        Assert.Equal(10f, IxtalixPlugin.MassFarmingRange.Value);
    }
}
