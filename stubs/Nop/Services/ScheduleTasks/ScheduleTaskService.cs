// Stand-in for nopCommerce's Nop.Services.ScheduleTasks (IScheduleTask, IScheduleTaskService over a repository).
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

public interface IScheduleTask
{
    Task ExecuteAsync();
}

public interface IScheduleTaskService
{
    Task<IList<ScheduleTask>> GetAllTasksAsync();

    Task<ScheduleTask> GetTaskByTypeAsync(string type);

    Task InsertTaskAsync(ScheduleTask task);

    Task UpdateTaskAsync(ScheduleTask task);

    Task DeleteTaskAsync(ScheduleTask task);
}

public class ScheduleTaskService : IScheduleTaskService
{
    private readonly IRepository<ScheduleTask> _taskRepository;

    public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
    {
        _taskRepository = taskRepository;
    }

    // enabled tasks only
    public virtual Task<IList<ScheduleTask>> GetAllTasksAsync() =>
        _taskRepository.GetAllAsync(query => query.Where(t => t.Enabled).OrderByDescending(t => t.Seconds));

    public virtual Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
        Task.FromResult(string.IsNullOrWhiteSpace(type) ? null : _taskRepository.Table.Where(t => t.Type == type).OrderByDescending(t => t.Id).FirstOrDefault());

    public virtual Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);

    public virtual Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);

    public virtual Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
}
