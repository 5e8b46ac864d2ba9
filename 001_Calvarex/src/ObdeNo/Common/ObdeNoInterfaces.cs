namespace Calvarex.ObdeNo.Common
{
	/// <summary>Kinds of event EventRouter hands on.</summary>
	public enum eventTypeIds { progress, informational }

	/// <summary>What WorkTimer calls on each tick.</summary>
	public interface IWorkCallback
	{
		void DoWork();
		bool WorkPending();
	}

	/// <summary>What RetryFileTimer calls on each try; true ends the retries.</summary>
	public interface IRetryCallback
	{
		bool Retry(object userData);
	}

	/// <summary>What DirLock tells when its lock file is removed.</summary>
	public interface IDirLock
	{
		void LockRemoved();
	}

	/// <summary>A store of templates as JSON strings (TemplateManager: *.iot files).</summary>
	public interface ITemplateProvider
	{
		void SaveTemplate(string json);
		System.Collections.Generic.List<string> LoadTemplates(System.Collections.Generic.List<string> templateNames);
		void UpdateTemplates();
	}
}
