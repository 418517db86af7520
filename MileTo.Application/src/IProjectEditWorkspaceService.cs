/*
 * Snapshot edit contract: Load returns a snapshot, Validate returns string messages for one, Apply
 * accepts one, and Discard takes no arguments.
 */
using System.Collections.Generic;
using MileTo;

namespace MileTo;

public interface IProjectEditWorkspaceService
{
    ProjectEditSnapshot Load();
    IReadOnlyList<string> Validate(ProjectEditSnapshot snapshot);
    void Apply(ProjectEditSnapshot snapshot);
    void Discard();
    bool HasWorkingCopy { get; }
}
