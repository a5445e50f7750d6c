// Stand-in for the vault application framework's task queues (MFiles.VAF.AppTasks): directives stored as
// JSON, processors found by their attributes, jobs run until the queues are idle, each outcome recorded.
// Not the vendor's library; see README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using MFilesAPI;
using Newtonsoft.Json;

namespace MFiles.VAF.AppTasks
{
    [DataContract]
    public class TaskDirective { }

    public interface ITaskProcessingJob<out TDirective> where TDirective : TaskDirective
    {
        TDirective Directive { get; }
        Vault Vault { get; }
        void Update(int percentComplete, string details);
    }

    public enum TaskProcessingJobResult
    {
        Complete,
        Failed,
        Fatal,
        TransientError,
        Skipped,
        Cancelled
    }

    /// <summary>Ends a job with the given result and details.</summary>
    public class AppTaskException : Exception
    {
        public AppTaskException(TaskProcessingJobResult result, string details = null) : base(details ?? result.ToString())
        {
            Result = result;
            Details = details;
        }

        public TaskProcessingJobResult Result { get; }
        public string Details { get; }
    }

    public enum TransactionMode
    {
        Unsafe,
        Light,
        Full
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class TaskProcessorAttribute : Attribute
    {
        public TaskProcessorAttribute(string queueId, string taskType)
        {
            QueueId = queueId;
            TaskType = taskType;
        }

        public string QueueId { get; }
        public string TaskType { get; }
        /// <summary>
        /// TransactionMode is stored but never read in this stub, so every job runs the same way
        /// whatever the mode, whereas the framework uses the mode to decide how the processor's
        /// work is wrapped in a transaction.
        /// </summary>
        public TransactionMode TransactionMode { get; set; }
    }

    /// <summary>The result that a job ends with when the processor throws an exception of the type.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class TaskExceptionBehaviorAttribute : Attribute
    {
        public TaskExceptionBehaviorAttribute(TaskProcessingJobResult result, Type exceptionType)
        {
            Result = result;
            ExceptionType = exceptionType;
        }

        public TaskProcessingJobResult Result { get; }
        public Type ExceptionType { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TaskQueueAttribute : Attribute
    {
        /// <summary>
        /// Behavior and MaxConcurrency are stored but never read in this stub, which always runs
        /// one job at a time in the order the jobs were queued, unlike the framework, which runs a
        /// queue's jobs side by side when the queue is registered as concurrent.
        /// </summary>
        public MFTaskQueueProcessingBehavior Behavior { get; set; } = MFTaskQueueProcessingBehavior.MFProcessingBehaviorSequential;
        public int MaxConcurrency { get; set; } = 1;
    }

    /// <summary>How a job ended: its queue, task type, result and last details.</summary>
    public class TaskOutcome
    {
        public string QueueId { get; set; }
        public string TaskType { get; set; }
        public TaskProcessingJobResult Result { get; set; }
        public string Details { get; set; }
        public DateTime Finished { get; set; }
        public override string ToString() => $"{QueueId} {TaskType} {Result}: {Details}";
    }

    /// <summary>Holds the queued tasks of one application and runs them with its processors.</summary>
    public class TaskManagerEx
    {
        private readonly object application;
        private readonly Queue<(Vault Vault, string QueueId, string TaskType, string Directive)> pending = new();
        private readonly object sync = new object();

        public TaskManagerEx(object application) => this.application = application;

        public List<TaskOutcome> Outcomes { get; } = new List<TaskOutcome>();

        /// <summary>The queue IDs that the application declares with [TaskQueue].</summary>
        public IEnumerable<string> QueueIds =>
            Hierarchy(application.GetType())
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => f.IsLiteral && f.GetCustomAttribute<TaskQueueAttribute>() != null)
                .Select(f => (string)f.GetRawConstantValue());

        private static IEnumerable<Type> Hierarchy(Type type)
        {
            for (; type != null; type = type.BaseType)
                yield return type;
        }

        /// <summary>The application's task processors by queue and task type.</summary>
        public IEnumerable<(MethodInfo Method, TaskProcessorAttribute Processor)> Processors =>
            application.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(m => (m, m.GetCustomAttribute<TaskProcessorAttribute>()))
                .Where(p => p.Item2 != null);

        public void AddTask(Vault vault, string queueId, string taskType, TaskDirective directive = null)
        {
            if (!QueueIds.Contains(queueId))
                throw new InvalidOperationException($"Queue {queueId} is not registered.");
            lock (sync)
                pending.Enqueue((vault, queueId, taskType, JsonConvert.SerializeObject(directive ?? new TaskDirective())));
        }

        /// <summary>Runs queued tasks, and those that they add, until none is left; returns their outcomes.</summary>
        public List<TaskOutcome> RunUntilIdle()
        {
            var outcomes = new List<TaskOutcome>();
            while (true)
            {
                (Vault Vault, string QueueId, string TaskType, string Directive) task;
                lock (sync)
                {
                    if (pending.Count == 0) return outcomes;
                    task = pending.Dequeue();
                }
                // Jobs run on the calling thread and only while RunUntilIdle is called, whereas
                // the framework's queues are processed in the background without any such call.
                var outcome = Run(task.Vault, task.QueueId, task.TaskType, task.Directive);
                lock (sync) Outcomes.Add(outcome);
                outcomes.Add(outcome);
            }
        }

        private TaskOutcome Run(Vault vault, string queueId, string taskType, string directiveJson)
        {
            var outcome = new TaskOutcome { QueueId = queueId, TaskType = taskType };
            var (method, _) = Processors.FirstOrDefault(p => p.Processor.QueueId == queueId && p.Processor.TaskType == taskType);
            if (method == null)
            {
                outcome.Result = TaskProcessingJobResult.Fatal;
                outcome.Details = $"No processor for task type {taskType}.";
                outcome.Finished = DateTime.UtcNow;
                return outcome;
            }
            var directiveType = method.GetParameters()[0].ParameterType.GetGenericArguments()[0];
            var jobType = typeof(TaskProcessingJob<>).MakeGenericType(directiveType);
            var job = (ITaskProcessingJob<TaskDirective>)Activator.CreateInstance(jobType, vault, JsonConvert.DeserializeObject(directiveJson, directiveType));
            try
            {
                method.Invoke(application, new object[] { job });
                outcome.Result = TaskProcessingJobResult.Complete;
                outcome.Details = ((ITaskProgress)job).Details;
            }
            catch (TargetInvocationException e)
            {
                var error = e.InnerException ?? e;
                if (error is AppTaskException appTaskException)
                {
                    outcome.Result = appTaskException.Result;
                    outcome.Details = appTaskException.Details ?? ((ITaskProgress)job).Details;
                }
                else
                {
                    outcome.Result = method.GetCustomAttributes<TaskExceptionBehaviorAttribute>()
                        .FirstOrDefault(b => b.ExceptionType.IsInstanceOfType(error))?.Result ?? TaskProcessingJobResult.Failed;
                    outcome.Details = error.Message;
                }
            }
            outcome.Finished = DateTime.UtcNow;
            return outcome;
        }
    }

    internal interface ITaskProgress
    {
        string Details { get; }
    }

    internal class TaskProcessingJob<TDirective> : ITaskProcessingJob<TDirective>, ITaskProgress where TDirective : TaskDirective
    {
        public TaskProcessingJob(Vault vault, TDirective directive)
        {
            Vault = vault;
            Directive = directive;
        }

        public TDirective Directive { get; }
        public Vault Vault { get; }
        public int PercentComplete { get; private set; }
        public string Details { get; private set; }

        public void Update(int percentComplete, string details)
        {
            PercentComplete = percentComplete;
            Details = details;
        }
    }
}
