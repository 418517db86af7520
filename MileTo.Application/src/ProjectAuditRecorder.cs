
/*
 * Keeps a capped technical audit log and a per-item change timeline for the current project
 * session. The constructor hooks the session's Changed and Saving events. Those handlers and the
 * public Record methods all funnel entries through Append into session.ProjectInfo.AuditLog.
 * Append drops the oldest rows once the log passes MaxEntries. Every path is gated by the enabled
 * flag, which starts false, so nothing is recorded until Enable is called.
 */
namespace MileTo;

/// <summary>
/// Registra actividad en el proyecto.
/// Los cambios técnicos persisten en <see cref="ProjectInfo.AuditLog"/>.
/// </summary>
public sealed class ProjectAuditRecorder {
	/// <summary>
	/// Subscribing here means session edits and saves reach this recorder as soon as it exists, but
	/// each handler still returns early while the recorder is disabled.
	/// </summary>
	public ProjectAuditRecorder(BudgetProjectSession session){
		this.session = session ?? throw new ArgumentNullException(nameof(session));
		session.Changed += OnSessionChanged;
		session.Saving += OnSessionSaving;
	}

	/// <summary>Máximo de entradas técnicas retenidas en un proyecto.</summary>
	public const int MaxEntries = 3000;

	/// <summary>
	/// A null context falls back to the local user, so the user fields read by every Record method
	/// are never taken from null.
	/// </summary>
	public void SetUser(CollaborationUserContext context)
	=> user = context ?? CollaborationUserContext.LocalFallback();

	public void Enable() => enabled = true;
	public void Disable() => enabled = false;

	/// <summary>Registra evento administrativo en log técnico (no visible al usuario).</summary>
	public void RecordLifecycle(string action, string detail = ""){
		if(!enabled)
			return;

		Append(new ProjectAuditEntryRow {
			OccurredAt = AppClock.Now,
			UserId = user.UserId,
			UserDisplayName = user.DisplayName,
			UserEmail = user.Email,
			MachineName = user.MachineName,
			Action = action,
			Detail = detail
		});
	}

	public void RecordPartidaChange(
		string itemId,
		string field,
		string oldValue,
		string newValue,
		string origin = "Presupuesto"){
		// Ordinal equality skips no-op edits: "10" to "10" records nothing, while "10" to "10.0"
		// records a change.
		if(!enabled || string.Equals(oldValue, newValue, StringComparison.Ordinal))
			return;

		var timeline = new PartidaChangeTimelineRow {
			ItemId = itemId,
			Fecha = AppClock.Now,
			Usuario = user.DisplayName,
			Campo = field,
			ValorAnterior = oldValue,
			ValorNuevo = newValue,
			Origen = origin
		};
		// The timeline row goes to session.PartidaTimeline, which Append does not trim, so only
		// the audit log is capped.
		session.PartidaTimeline.Add(timeline);

		Append(new ProjectAuditEntryRow {
			OccurredAt = timeline.Fecha,
			UserId = user.UserId,
			UserDisplayName = user.DisplayName,
			UserEmail = user.Email,
			MachineName = user.MachineName,
			Action = "CambioPartida",
			Entity = "Itemizado",
			EntityId = itemId,
			Field = field,
			OldValue = oldValue,
			NewValue = newValue,
			Detail = origin
		});
	}

	public IReadOnlyList<ProjectAuditEntryRow> GetRecentEntries(int count = 200){
		var log = session.ProjectInfo.AuditLog;
		if(log.Count == 0)
			return [];

		// Newest entries come first. For example, a log of 50 rows with count 200 returns all 50,
		// and count 10 returns the 10 latest by OccurredAt.
		var take = Math.Min(count, log.Count);
		return log
			.OrderByDescending(x => x.OccurredAt)
			.Take(take)
			.ToArray();
	}

	private void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e){
		// Saved and Reset changes are skipped here; saves are logged through OnSessionSaving
		// instead.
		if(!enabled || e.Kind is ProjectSessionChangeKind.Saved or ProjectSessionChangeKind.Reset)
			return;

		Append(new ProjectAuditEntryRow {
			OccurredAt = e.TimestampUtc.ToLocalTime(),
			UserId = user.UserId,
			UserDisplayName = user.DisplayName,
			UserEmail = user.Email,
			MachineName = user.MachineName,
			Action = "Edicion",
			Entity = e.Kind.ToString(),
			EntityId = e.Scope,
			Detail = e.Reason
		});
	}

	private void OnSessionSaving(object? sender, ProjectSessionChangedEventArgs e){
		if(!enabled)
			return;

		RecordLifecycle("Guardado", $"Proyecto persistido · {session.CurrentProjectPath}");
	}

	private void Append(ProjectAuditEntryRow entry){
		var log = session.ProjectInfo.AuditLog;
		log.Add(entry);

		// Trimming removes from the front, which holds the oldest appended rows: with 3001 rows,
		// excess is 1 and index 0 is dropped.
		if(log.Count <= MaxEntries)
			return;

		var excess = log.Count - MaxEntries;
		log.RemoveRange(0, excess);
	}

	private readonly BudgetProjectSession session;
	private bool enabled;
	private CollaborationUserContext user = CollaborationUserContext.LocalFallback();
}
