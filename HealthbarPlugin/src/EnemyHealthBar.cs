/*
 * Health bar drawn in world space above a regular enemy.
 */
namespace HealthbarPlugin;

public sealed class EnemyHealthBar : HealthBarView
{
    protected override bool IsBossStyle => false;
}
