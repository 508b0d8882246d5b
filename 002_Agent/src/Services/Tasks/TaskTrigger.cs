/*
 * Distinguishes tasks started by a schedule from tasks started manually.
 */
namespace Agent.Services.Tasks;

public enum TaskTrigger
{
    Scheduled,
    Manual
}
