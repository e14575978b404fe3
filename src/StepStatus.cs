/*
 * Names five step states, numbered zero for Pending through four for Block.
 */
namespace AlleLor.Installer;

public enum StepStatus { Pending, Running, Ok, Warn, Block }
