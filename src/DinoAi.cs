using BepInEx.Logging;
using UnityEngine;

namespace DinoValheim
{

public class DinoAI : BaseAI
{
    protected override void Awake()
    {
        // base.Awake runs first, so these three assignments override whatever it set.
        base.Awake();
        m_avoidFire      = false;
        m_afraidOfFire   = false;
        m_aggravatable   = false;
    }

    /// The stock AI update does nothing; movement is driven from outside.
    public override bool UpdateAI(float dt) { return false; }

    /// The creature never sleeps.
    public override bool IsSleeping() { return false; }

    /// Walks the creature toward a world position with the engine's own pathfinding.
    /// Returns true when it has arrived, or when no pathfinding is available.
    public bool StepTo(Vector3 point, float arrive, bool run, bool mayWade)
    {
        // With no pathfinding instance there is nothing to walk on, so the step reports arrival
        // instead of leaving the caller waiting.
        if (Pathfinding.instance == null)
            return true;
        // The path agent decides whether the route may lead through water.
        m_pathAgentType = mayWade ? Pathfinding.AgentType.Humanoid : Pathfinding.AgentType.HumanoidAvoidWater;

        return MoveTo(Time.deltaTime, point, arrive, run);
    }
}

}
