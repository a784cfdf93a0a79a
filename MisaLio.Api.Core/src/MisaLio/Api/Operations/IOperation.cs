/*
 * A runnable operation whose result is produced in the serialization mode the caller chooses.
 */
using MisaLio.Api.Core;

namespace MisaLio.Api.Operations
{
	interface IOperation
	{
		OperationResult Run(SerializationMode serializationMode);
	}
}
