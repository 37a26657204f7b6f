// Stand-in for the game's room module and the plain components a room is built from.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Module : MonoBehaviour
{
    public enum Type
    {
        Normal,
        Passage,
        DeadEnd,
        Extraction,
        Special
    }

    public int GridX;
    public int GridY;
    public bool ConnectingTop;
    public bool ConnectingRight;
    public bool ConnectingBottom;
    public bool ConnectingLeft;
    public bool First;

    public void ModuleConnectionSet(bool top, bool bottom, bool right, bool left, bool first)
    {
        ModuleConnectionSetRPC(top, bottom, right, left, first);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ModuleConnectionSetRPC(bool top, bool bottom, bool right, bool left, bool first)
    {
        ConnectingTop = top;
        ConnectingBottom = bottom;
        ConnectingRight = right;
        ConnectingLeft = left;
        First = first;
    }
}

// One side of a room: what stands there while that side connects to nothing.
public class ModulePropSwitch : MonoBehaviour
{
    public enum Connection
    {
        Top,
        Right,
        Bottom,
        Left
    }

    public Connection ConnectionSide;
    public GameObject NotConnectedParent;
}

public class ModuleConnectObject : MonoBehaviour
{
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type
    {
        Tiny,
        Small,
        Medium,
        Big,
        Wide,
        Tall,
        VeryTall
    }

    public Type VolumeType;
}

public class ItemVolume : MonoBehaviour
{
}

public class PhysGrabObject : MonoBehaviour
{
}

public class PhysGrabHinge : MonoBehaviour
{
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
}

public class DirtFinderMapDoor : MonoBehaviour
{
}

public class DirtFinderMapDoorTarget : MonoBehaviour
{
}
