namespace MileTo;

/// <summary>
/// Se lanza cuando el heartbeat detecta que ya no posees el <c>.lock</c> del proyecto.
/// La UI debe bloquear guardados y ofrecer <c>SaveAs</c>; reintentar <c>TrySaveCurrentOnDisk</c> sería engañoso.
/// </summary>
public sealed class ProjectLockLostException : InvalidOperationException {
	/// <summary>
	/// Default message says the project is now read-only and cannot be saved over the shared file.
	/// </summary>
	public ProjectLockLostException()
		: this("Se perdió el bloqueo de edición. El proyecto quedó en solo lectura; no se puede guardar sobre el archivo compartido.") { }

	public ProjectLockLostException(string message) : base(message) { }
}
