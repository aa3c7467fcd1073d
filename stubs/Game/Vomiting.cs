// Stand-in members for drinking spoiled wine: vomiting (the Pukeberries' status) loses the food
// the player has eaten.
using UnityEngine;

public partial class Player
{
    public void ClearFood() => m_foods.Clear();
}

public partial class SE_Stats
{
    /// <summary>Set on a status that empties the stomach when it starts.</summary>
    public bool m_clearFood;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_clearFood && character is Player player) player.ClearFood();
    }
}
