/*
 * Holds a room tied to a computer by ComputerID, with bags of delivered packages in the hallway
 * and inside, plus a registry of rooms keyed by ID. IDs and packages are serialized but the audio
 * clip queue is not, so InitProperties rebuilds it empty after loading.
 */
using System;
using Newtonsoft.Json;

[JsonObject(MemberSerialization.OptIn)]
public class Room
{
    [JsonProperty]
    public Guid ID { get; private set; }

    [JsonProperty]
    public Guid ComputerID { get; set; }

    [JsonProperty]
    public SConcurrentBag<Tuple<string, int>> PackagesHallway { get; private set; }

    [JsonProperty]
    public SConcurrentBag<Tuple<string, int>> PackagesInside { get; private set; }

    // List of audioclips we need to play
    public SConcurrentQueue<string> AudioClips { get; private set; }

    public static SConcurrentDictionary<Guid, Room> Rooms = new();

    [JsonProperty]
    public bool Registered
    {
        get => Rooms.ContainsKey(ID);
        set
        {
            if (value == true)
            {
                Rooms[ID] = this;
            }
            else
            {
                Rooms.TryRemove(ID, out Room _);
            }
        }
    }

    /// <summary>
    /// Looks the computer up on each access and yields null when no computer with ComputerID is
    /// registered.
    /// </summary>
    public Computer Computer
    {
        get
        {
            Computer ret = null;
            Computer.Computers.TryGetValue(ComputerID, out ret);
            return ret;
        }
    }

    public Room(Guid computerID, bool register = true)
    {
        ID = Guid.NewGuid();
        ComputerID = computerID;
        InitProperties();
        // Passing register false keeps the room out of Rooms until Registered is set to true.
        Registered = register;
    }

    [JsonConstructor]
    Room()
    {
        InitProperties();
    }

    public void ReceivePackage(string category, int item)
    {
        PackagesHallway.Add(new Tuple<string, int>(category, item));
        UGame.Instance.Notifications.Enqueue(("Package Delivered", "doorknock"));
    }

    void InitProperties()
    {
        PackagesHallway = new();
        PackagesInside = new();
        AudioClips = new();
    }
}
