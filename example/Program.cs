// The host's part: builds the stand-in level, starts the host, loads the plug-in as the mod
// loader does, then plays the player's actions read from standard input, one a line.
using System;
using System.Globalization;
using BepInEx;
using PresentMimic;
using PresentMimic.Visuals;
using UnityEngine;
using UnityEngine.InputSystem;

var player = Level.Build();
Chainloader.LoadPlugin<Plugin>();
Engine.Step();
Console.WriteLine("Actions: chat TEXT | grab | use | slot N | hit | go X Z | face X Z | f8 | f9 | f10 | land | enter | leave | wait SECONDS | look | quit");
for (string line; (line = Console.ReadLine()) != null;)
{
    // Splitting into at most two parts keeps the whole rest of the line as the argument, so "chat
    // hello there" sends "hello there" and "go 3 4" hands "3 4" to Point.
    var words = line.Trim().Split(' ', 2);
    var round = StartOfRound.Instance;
    switch (words[0].ToLowerInvariant())
    {
        // A bare "chat" submits an empty string, which SubmitChat_performed clears without
        // sending.
        case "chat": HUDManager.Instance.SubmitChat(words.Length > 1 ? words[1] : ""); break;
        case "grab":
            if (!player.GrabObject(Level.ItemInFront(player))) Console.WriteLine("Nothing to grab within reach.");
            break;
        case "use": case "hit": player.ActivateItem(); break;
        case "slot": player.SwitchToItemSlot(int.Parse(words[1])); break;
        case "go":
            var target = Point(words[1]);
            // Turns the player toward the target before moving, and skips this when the player is
            // already there, since a zero direction gives no rotation.
            if (target != player.transform.position) player.transform.rotation = Quaternion.LookRotation(target - player.transform.position);
            player.transform.position = target;
            break;
        case "face": player.transform.rotation = Quaternion.LookRotation(Point(words[1]) - player.transform.position); break;
        case "f8": Keyboard.current.f8Key.Press(); break;
        case "f9": Keyboard.current.f9Key.Press(); break;
        case "f10": Keyboard.current.f10Key.Press(); break;
        case "land": round.LandShip(); break;
        case "enter": Level.EnterBuilding(player); break;
        case "leave":
            // Order matters here: the player is back aboard before takeoff, and one simulated
            // second passes between ShipLeave and ShipLeft.
            Level.ReturnToShip(player); round.ShipLeave(); Engine.Run(1f); round.ShipLeft();
            break;
        case "wait": Engine.Run(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
        case "look":
            foreach (var gift in UnityEngine.Object.FindObjectsOfType<GiftBoxItem>())
                Console.WriteLine($"Present at {gift.transform.position}{(gift.isHeld ? ", held" : "")}");
            foreach (var mimic in UnityEngine.Object.FindObjectsOfType<MimicGift>())
                Console.WriteLine($"Mimic at {mimic.transform.position}, phase {mimic.Phase}, health {mimic.Health}{(mimic.isHeld ? ", held" : "")}");
            foreach (var item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                if (item is not GiftBoxItem && item is not MimicGift) Console.WriteLine($"{item.itemProperties.itemName} at {item.transform.position}{(item.isHeld ? ", held" : "")}, value {item.scrapValue}");
            foreach (var visual in UnityEngine.Object.FindObjectsOfType<PresentMimicVisual>())
                if (visual.transform.parent == null) Console.WriteLine($"Preview at {visual.transform.position}, revealed {visual.RevealAmount:F2}");
            Console.WriteLine($"Player at {player.transform.position}, health {player.health}{(player.isPlayerDead ? ", dead" : "")}");
            break;
        case "quit": Application.Quit(); Engine.Step(); return;
        case "": break;
        default: Console.WriteLine("Unknown action: " + words[0]); break;
    }
    Engine.Step();
}
Application.Quit();

// A point on the floor the player stands on, from "X Z".
Vector3 Point(string text)
{
    var xz = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // The height comes from the player, so moves stay on the current floor level: "go 3 4" from
    // the ship at (40, 0, 0) gives (3, 0, 4).
    return new Vector3(float.Parse(xz[0], CultureInfo.InvariantCulture), player.transform.position.y, float.Parse(xz[1], CultureInfo.InvariantCulture));
}
