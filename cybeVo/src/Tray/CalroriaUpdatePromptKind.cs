/*
 * Distinguishes two kinds of update prompt: an update or a repair.
 */
namespace cybeVo.Tray;

public enum CalroriaUpdatePromptKind
{
    Update,
    Repair,
}
