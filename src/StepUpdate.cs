namespace AlleLor.Installer;

/// <summary>
/// One progress report of the engine; an empty Detail keeps the step's previous detail.
/// </summary>
public record StepUpdate(int Index, StepStatus Status, string? Detail);
