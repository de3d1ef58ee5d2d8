/*
 * Receives a typed logger through the constructor and keeps it in a read-only field for the
 * class's use.
 */
using Microsoft.Extensions.Logging;

namespace FilesChecker
{
    partial class ConsistencyMetadataProvider
    {
        private readonly ILogger<ConsistencyMetadataProvider> _logger;

        public ConsistencyMetadataProvider(ILogger<ConsistencyMetadataProvider> logger)
        {
            _logger = logger;
        }
    }
}
