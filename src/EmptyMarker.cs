/// <summary>
/// Holds no state and has only a no-argument constructor.
/// </summary>
public sealed class EmptyMarker {
	public EmptyMarker() {
	}
}
