// Stand-in for the rest of the game's objects: creatures (EnemyAI and kinds), the cruiser and the
// item dropship. Plain: values are stored.
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
}

public class BlobAI : EnemyAI { }

public class MaskedPlayerEnemy : EnemyAI { }

public class FlowermanAI : EnemyAI { }

public class DressGirlAI : EnemyAI { }

public class VehicleController : NetworkBehaviour { }

public class ItemDropship : NetworkBehaviour { }

/// <summary>The main menu.</summary>
public class MenuManager : MonoBehaviour
{
    public void Start() { }
}
