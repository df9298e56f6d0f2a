// Stand-in for the game's enemies and hazards (EnemyAI, EnemyType, ...): written from the plug-in's calls; not the game's code.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public bool canDie = true, canBeDestroyed = true;
}

public class EnemyAI : NetworkBehaviour, IHittable
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return false;
        HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }

    // The server and client RPC legs of the hit run locally here (no second peer).
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemy();
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead && !destroy) return;
        if (destroy)
        {
            if (enemyType != null && !enemyType.canBeDestroyed) return;
            isEnemyDead = true;
            if (IsServer && IsSpawned) NetworkObject.Despawn();
            else Destroy(gameObject);
            return;
        }
        if (enemyType != null && !enemyType.canDie) return;
        isEnemyDead = true;
    }
}

public class CentipedeAI : EnemyAI
{
    public PlayerControllerB clingingToPlayer;
}

public class SteamValveHazard : MonoBehaviour
{
    public ParticleSystem valveSteamParticle;
}
