/*
 * Marks a task script as either a shell script or Python.
 */
namespace Agent.Services.Tasks;

public enum TaskScriptType
{
    Shell,
    Python
}
