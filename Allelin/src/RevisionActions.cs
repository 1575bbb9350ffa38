using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What the revision schedule editor does through the page: load the schedule, add a revision
/// (answering its number, empty when none was added), renumber one (false when refused), change a field,
/// remove one, make one current, and insert the schedule table.</summary>
internal sealed record RevisionActions(
    Func<Task<RevisionSchedule>> Load,
    Func<JsonObject, Task<string>> Add,
    Func<string, string, Task<bool>> Renumber,
    Func<string, string, string, Task> Update,
    Func<string, Task> Remove,
    Func<string, Task> SetCurrent,
    Func<Task> InsertTable);
