/*
 * Defines how table mappings between two schemas are suggested and checked. Suggestions come
 * first, and issues are then found against those mappings. A single mapping can be explained as
 * text, and user feedback turns a mapping list into a revised one.
 */
using CyroDex.Core.Models.Mapping;
using CyroDex.Core.Models.Schema;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyroDex.Core.Interfaces;

public interface ISchemaAnalyzerService
{
    Task<List<TableMapping>> GenerateMappingSuggestionsAsync(
        DatabaseSchema sourceSchema, 
        DatabaseSchema targetSchema);
    
    Task<List<MigrationIssue>> AnalyzePotentialIssuesAsync(
        DatabaseSchema sourceSchema,
        DatabaseSchema targetSchema,
        List<TableMapping> mappings);
    
    Task<string> ExplainMappingAsync(TableMapping mapping);
    
    Task<List<TableMapping>> RefineMapping(
        List<TableMapping> currentMappings,
        string userFeedback);
}
