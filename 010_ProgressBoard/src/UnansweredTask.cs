/*
 * Holds a task together with its project and its last chat message.
 */
namespace ProgressBoard;

public sealed record UnansweredTask(ProjectData Project, TaskData Task, ChatMessage LastMessage);
