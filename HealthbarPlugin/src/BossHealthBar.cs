/*
 * Health bar drawn as a stacked screen overlay for a boss.
 */
namespace HealthbarPlugin;

public sealed class BossHealthBar : HealthBarView
{
    protected override bool IsBossStyle => true;
}
