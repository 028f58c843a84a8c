// The start: does BepInEx's and the game's part. Loads the plug-in with the settings file beside
// this program, puts a player and a door in the world, and walks the player up to the door and away.
using System;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Chainloader.LoadPlugin(typeof(Ixtalix.IxtalixPlugin).Assembly, AppContext.BaseDirectory);

        Player player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        GameObject doorObject = new GameObject("wood_door", typeof(ZNetView), typeof(Door));
        doorObject.transform.position = new Vector3(10f, 0f, 0f);
        ZDO door = doorObject.GetComponent<ZNetView>().GetZDO();

        int lastState = door.GetInt("state");
        Console.WriteLine($"Door at {doorObject.transform.position}: closed.");
        for (int frame = 0; frame <= 600; frame++)
        {
            // Walks 20 m towards the door and past it in 5 s, then back to the start in 5 s.
            float x = frame <= 300 ? frame / 15f : (600 - frame) / 15f;
            player.transform.position = new Vector3(x, 0f, 0f);
            PlayerLoop.RunFrame();
            int state = door.GetInt("state");
            if (state != lastState)
            {
                Console.WriteLine($"t={Time.time:F2}s player at x={x:F1}: door {(state == 0 ? "closed" : "opened")}.");
                lastState = state;
            }
        }
    }
}
