/*
 * Contract for readers that load a stream and expose parsed keys.
 */
namespace KeyFiles;

public interface IKeyFileReader
{
	IReadOnlyList<MeterKey> Keys { get; }
	bool Encrypted { get; }

	void ReadStream(Stream input);

	bool Decrypt(string password);
}
