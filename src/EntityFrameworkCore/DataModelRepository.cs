/*
 * Stores and queries the rows of designed tables as SQL on the SQLite connection of
 * LowCodeDbContext. Each public call first loads the table definition through LoadAsync, which
 * joins the extend columns and the designed fields and keeps only those that physically exist,
 * then builds a command with NewCommand, binds values with Parameter and runs it through
 * ExecuteAsync, ReadAsync or ExecuteScalarAsync. Rows go in and out as dictionaries keyed by field
 * code; Value flattens JSON input before binding, and ReadAsync turns Boolean columns back into
 * bool. Private helpers that take a TableInfo let the bulk and import methods reuse one loaded
 * definition for their writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Enums;
using IxvoLio.Abp.LowCode.Repositories;
using Microsoft.EntityFrameworkCore;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Guids;

namespace IxvoLio.Abp.LowCode.EntityFrameworkCore
{
    /// <summary>
    /// The rows of the designed tables, in tables of the same SQLite database named
    /// "{package namespace}_{table code}". Identifiers come only from the table's definition
    /// (names that callers pass are matched to it ignoring case); values always go as parameters.
    /// </summary>
    public class DataModelRepository : IDataModelRepository, ITransientDependency
    {
        /// <summary>
        /// Primary key column of every table, from ExtendFields; rows are found, upserted and
        /// deleted by it.
        /// </summary>
        private const string IdColumn = "Id";
        private readonly LowCodeDbContext _dbContext;
        private readonly IGuidGenerator _guidGenerator;

        public DataModelRepository(LowCodeDbContext dbContext, IGuidGenerator guidGenerator)
        {
            _dbContext = dbContext;
            _guidGenerator = guidGenerator;
        }

        /// <summary>
        /// Name is the physical table name, Code the designer's table code used in messages,
        /// Columns the fields that exist as columns.
        /// </summary>
        private class TableInfo
        {
            public string Name;
            public List<Field> Columns;
            public string Code;

            /// <summary>
            /// Maps a caller's name to the stored code ignoring case, e.g. "parentid" gives
            /// "ParentId", and throws for a name with no existing column, so every identifier in
            /// the SQL comes from the definition.
            /// </summary>
            public string Column(string name) =>
                Columns.FirstOrDefault(c => c.Code.Equals(name, StringComparison.OrdinalIgnoreCase))?.Code
                ?? throw new UserFriendlyException($"[{Code}] has no field [{name}]");
        }

        public async Task BuildTableAsync(Guid tableId)
        {
            var (table, fields, existing) = await LoadAsync(tableId);
            // With no columns found the table is missing and is created with every field, Id as
            // PRIMARY KEY; otherwise one ADD COLUMN statement is produced per field not yet
            // present, compared ignoring case.
            var sql = existing.Count == 0
                ? $"CREATE TABLE {Quote(table.Name)} ({string.Join(", ", fields.Select(f => $"{Quote(f.Code)} {SqlType(f)}{(f.Code == IdColumn ? " PRIMARY KEY" : "")}"))})"
                : string.Concat(fields.Where(f => !existing.Contains(f.Code, StringComparer.OrdinalIgnoreCase))
                    .Select(f => $"ALTER TABLE {Quote(table.Name)} ADD COLUMN {Quote(f.Code)} {SqlType(f)};"));
            // Empty SQL means every field already has a column, so nothing runs.
            if (sql.Length == 0) return;
            var command = NewCommand();
            command.CommandText = sql;
            await ExecuteAsync(command);
        }

        public async Task<IDictionary<string, object>> GetAsync(Guid tableId, string id, string[] fields = null)
        {
            var table = await GetTableAsync(tableId);
            var command = NewCommand();
            // Returns the first row read, or null when no row has that Id.
            command.CommandText = $"SELECT {Select(table, fields)} FROM {Quote(table.Name)} WHERE {Quote(IdColumn)} = {Parameter(command, id)}";
            return (await ReadAsync(command, table)).FirstOrDefault();
        }

        /// <summary>
        /// -1 becomes LIMIT -1, which SQLite treats as no limit.
        /// </summary>
        public Task<IEnumerable<IDictionary<string, object>>> GetListAsync(Guid tableId, Filter filter) => GetPagedListAsync(tableId, filter, 0, -1);

        public async Task<IEnumerable<IDictionary<string, object>>> GetPagedListAsync(Guid tableId, Filter filter, int skipCount, int maxResultCount)
        {
            var table = await GetTableAsync(tableId);
            var command = NewCommand();
            var orders = filter?.Orders?.Select(o => Quote(table.Column(o.Name)) + (o.Desc ? " DESC" : "")).ToList();
            // Where adds its parameters before LIMIT and OFFSET, so with one condition those two
            // are @p1 and @p2; the order names add none.
            command.CommandText = $"SELECT {Select(table, filter?.Fields?.ToArray())} FROM {Quote(table.Name)}{Where(table, filter, command)}"
                + (orders?.Count > 0 ? " ORDER BY " + string.Join(", ", orders) : "")
                + $" LIMIT {Parameter(command, maxResultCount)} OFFSET {Parameter(command, skipCount)}";
            return await ReadAsync(command, table);
        }

        /// <summary>
        /// A null field gives COUNT(*); Convert.ToInt64 turns the scalar into the long the contract
        /// returns.
        /// </summary>
        public async Task<long> GetCountAsync(Guid tableId, Filter filter) => Convert.ToInt64(await AggregateAsync(tableId, "COUNT", null, filter));

        public Task<object> GetSumAsync(Guid tableId, string field, Filter filter) => AggregateAsync(tableId, "SUM", field, filter);

        public Task<object> GetMaxAsync(Guid tableId, string field, Filter filter) => AggregateAsync(tableId, "MAX", field, filter);

        public Task<object> GetMinAsync(Guid tableId, string field, Filter filter) => AggregateAsync(tableId, "MIN", field, filter);

        public Task<object> GetAverageAsync(Guid tableId, string field, Filter filter) => AggregateAsync(tableId, "AVG", field, filter);

        public async Task<object> InsertAsync(Guid tableId, Dictionary<string, object> data) => await InsertAsync(await GetTableAsync(tableId), data);

        public async Task<List<object>> InsertManyAsync(Guid tableId, List<Dictionary<string, object>> list)
        {
            var table = await GetTableAsync(tableId);
            var ids = new List<object>();
            // Rows are inserted in list order and their Ids returned in that order; a row that
            // throws stops the loop after earlier rows are stored.
            foreach (var data in list) ids.Add(await InsertAsync(table, data));
            return ids;
        }

        public async Task<int> InsertAllAsync(Guid tableId, List<Dictionary<string, object>> list)
        {
            var table = await GetTableAsync(tableId);
            var count = 0;
            foreach (var data in list)
            {
                // A row with a non-empty Id that already exists is updated, any other row
                // inserted; count includes both.
                var id = IdOf(data);
                if (id != null && await GetAsync(tableId, id, new[] { IdColumn }) != null) await UpdateAsync(table, id, data, null);
                else await InsertAsync(table, data);
                count++;
            }
            return count;
        }

        public async Task<int> UpdateAsync(Guid tableId, string id, Dictionary<string, object> data) =>
            await UpdateAsync(await GetTableAsync(tableId), id, data, null);

        public async Task<List<object>> UpdateManyAsync(Guid tableId, ICollection<Dictionary<string, object>> list)
        {
            var table = await GetTableAsync(tableId);
            var ids = new List<object>();
            foreach (var data in list)
            {
                // A row without an Id throws; only Ids whose update changed a row are returned, so
                // unknown Ids are left out.
                var id = IdOf(data) ?? throw new UserFriendlyException("Every row needs its Id");
                if (await UpdateAsync(table, id, data, null) > 0) ids.Add(id);
            }
            return ids;
        }

        public async Task<int> UpdateByFilterAsync(Guid tableId, Dictionary<string, object> data, Filter filter) =>
            await UpdateAsync(await GetTableAsync(tableId), null, data, filter);

        public Task<int> DeleteAsync(Guid tableId, string id) => DeleteByFilterAsync(tableId, Equal(IdColumn, id));

        public async Task<int> DeleteByFilterAsync(Guid tableId, Filter filter)
        {
            var table = await GetTableAsync(tableId);
            var command = NewCommand();
            command.CommandText = $"DELETE FROM {Quote(table.Name)}{Where(table, filter, command)}";
            return await ExecuteAsync(command);
        }

        public Task<int> DeleteByParentIdAsync(Guid tableId, string parentId) => DeleteByFilterAsync(tableId, Equal("ParentId", parentId));

        public async Task<bool> VerifyUniqueAsync(Guid tableId, string fieldCode, string data, string excludeData)
        {
            var filter = Equal(fieldCode, data);
            // With excludeData that row is left out, e.g. checking Code "A" while editing row 5
            // gives WHERE "Code" = @p0 AND "Id" <> @p1.
            if (!string.IsNullOrEmpty(excludeData))
                filter.Query.Fields.Add(new FilterField { Name = IdColumn, Operation = Operation.NotEqual, Value = excludeData });
            return await GetCountAsync(tableId, filter) == 0;
        }

        public async Task<DataTable> GetDataTableAsync(Guid tableId, Filter filter)
        {
            var rows = (await GetListAsync(tableId, filter)).ToList();
            var table = await GetTableAsync(tableId);
            var dataTable = new DataTable();
            // Columns follow filter.Fields mapped to stored codes, or every existing column, the
            // same choice and order Select makes, so each row's values line up with them.
            foreach (var name in filter?.Fields?.Any() == true ? filter.Fields.Select(table.Column).Distinct() : table.Columns.Select(c => c.Code))
                dataTable.Columns.Add(name, typeof(object));
            // DataTable needs DBNull rather than null for empty cells.
            foreach (var row in rows) dataTable.Rows.Add(row.Values.Select(v => v ?? DBNull.Value).ToArray());
            return dataTable;
        }

        public async Task<DataTable> ImportAsync(Guid tableId, DataTable dataTable, string userNameColumn, ImportRepeat repeat)
        {
            var table = await GetTableAsync(tableId);
            // A sheet column is imported when its header is a field's code or name.
            var columns = dataTable.Columns.Cast<DataColumn>()
                .Select(c => (Column: c, Field: table.Columns.FirstOrDefault(f => string.Equals(f.Code, c.ColumnName.Trim(), StringComparison.OrdinalIgnoreCase)
                                                                                  || string.Equals(f.Name, c.ColumnName.Trim(), StringComparison.OrdinalIgnoreCase))))
                .Where(x => x.Field != null).ToList();
            // The result copies the sheet and adds a result column, so row i means the same row in
            // both tables.
            var result = dataTable.Copy();
            var resultColumn = result.Columns.Add("导入结果", typeof(string));
            for (var i = 0; i < dataTable.Rows.Count; i++)
            {
                // Cells whose text is empty become null, DBNull included since its text is empty;
                // sheet columns with no matching field are left out.
                var data = columns.ToDictionary(x => x.Field.Code, x => dataTable.Rows[i][x.Column] is var v && string.IsNullOrEmpty(v?.ToString()) ? null : v);
                try
                {
                    // An existing Id is updated only in Update mode and otherwise left alone; rows
                    // with no Id or an unknown Id are inserted, and the result text says added,
                    // updated, or already there and ignored.
                    var id = IdOf(data);
                    var exists = id != null && await GetAsync(tableId, id, new[] { IdColumn }) != null;
                    if (exists && repeat == ImportRepeat.Update) await UpdateAsync(table, id, data, null);
                    if (!exists) await InsertAsync(table, data);
                    result.Rows[i][resultColumn] = !exists ? "新增" : repeat == ImportRepeat.Update ? "更新" : "已存在,忽略";
                }
                catch (Exception ex)
                {
                    // Any failure goes into that row's result and the loop goes on, so one bad row
                    // does not stop the import.
                    result.Rows[i][resultColumn] = "失败: " + ex.Message;
                }
            }
            return result;
        }

        private async Task<(TableInfo Table, List<Field> Fields, List<string> Existing)> LoadAsync(Guid tableId)
        {
            // The definition is read without tracking; an unknown table id throws
            // EntityNotFoundException.
            var table = await _dbContext.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tableId)
                        ?? throw new EntityNotFoundException(typeof(Table), tableId);
            var nameSpace = await _dbContext.Packages.Where(p => p.Id == table.PackageId).Select(p => p.NameSpace).FirstOrDefaultAsync();
            // Extend fields come first, then designed fields by SortIndex; this order sets the
            // column order in CREATE TABLE and in full-column selects.
            var fields = LowCodeConsts.ExtendFields.Concat(await _dbContext.Fields.AsNoTracking()
                .Where(f => f.TableId == tableId).OrderBy(f => f.SortIndex).ToListAsync()).ToList();
            var info = new TableInfo { Name = $"{nameSpace}_{table.Code}", Code = table.Code };
            var command = NewCommand();
            command.CommandText = $"SELECT name FROM pragma_table_info({Parameter(command, info.Name)})";
            var existing = (await ReadAsync(command)).Select(r => r["name"].ToString()).ToList();
            // Only fields with a physical column are kept, so a field added after the last
            // BuildTableAsync can't be read or written until the table is built again.
            info.Columns = fields.Where(f => existing.Contains(f.Code, StringComparer.OrdinalIgnoreCase)).ToList();
            return (info, fields, existing);
        }

        private async Task<TableInfo> GetTableAsync(Guid tableId)
        {
            var (table, _, existing) = await LoadAsync(tableId);
            // No columns means the table was never built, reported as not published.
            return existing.Count > 0 ? table : throw new UserFriendlyException($"[{table.Code}] is not published");
        }

        private async Task<object> AggregateAsync(Guid tableId, string function, string field, Filter filter)
        {
            var table = await GetTableAsync(tableId);
            var command = NewCommand();
            // function is always one of the fixed names passed by the public methods, and the
            // column goes through Column and Quote.
            command.CommandText = $"SELECT {function}({(field == null ? "*" : Quote(table.Column(field)))}) FROM {Quote(table.Name)}{Where(table, filter, command)}";
            var value = await command.ExecuteScalarAsync();
            // SQL NULL, which SUM, MAX, MIN and AVG return over no rows, comes back as null.
            return value is DBNull ? null : value;
        }

        private async Task<object> InsertAsync(TableInfo table, IDictionary<string, object> data)
        {
            // Every key is mapped to its stored code first, so an unknown key throws before
            // anything is written.
            var row = data.ToDictionary(x => table.Column(x.Key), x => x.Value);
            // A missing or empty Id is replaced by a new Guid string from IGuidGenerator.
            if (string.IsNullOrEmpty(row.GetValueOrDefault(IdColumn)?.ToString())) row[IdColumn] = _guidGenerator.Create().ToString();
            var command = NewCommand();
            command.CommandText = $"INSERT INTO {Quote(table.Name)} ({string.Join(", ", row.Keys.Select(Quote))}) VALUES ({string.Join(", ", row.Values.Select(v => Parameter(command, v)))})";
            await ExecuteAsync(command);
            // The Id passes through Value, so a JsonElement Id comes back as its string.
            return Value(row[IdColumn]);
        }

        private async Task<int> UpdateAsync(TableInfo table, string id, IDictionary<string, object> data, Filter filter)
        {
            var command = NewCommand();
            // Id is never placed in SET, so a row keeps its key.
            var sets = data.Select(x => (Column: table.Column(x.Key), x.Value)).Where(x => x.Column != IdColumn)
                .Select(x => $"{Quote(x.Column)} = {Parameter(command, x.Value)}").ToList();
            // With nothing to set, 0 is returned and no statement runs.
            if (sets.Count == 0) return 0;
            // With an id the WHERE is Id = id and filter is ignored; with a null id the filter is
            // used, and a null filter updates every row.
            command.CommandText = $"UPDATE {Quote(table.Name)} SET {string.Join(", ", sets)}{Where(table, id == null ? filter : Equal(IdColumn, id), command)}";
            return await ExecuteAsync(command);
        }

        private static string Select(TableInfo table, string[] fields) =>
            string.Join(", ", fields?.Length > 0 ? fields.Select(table.Column).Select(Quote) : table.Columns.Select(c => Quote(c.Code)));

        private static string Where(TableInfo table, Filter filter, DbCommand command)
        {
            var conditions = filter?.Query?.Fields?
                .Select(f => $"{Quote(table.Column(f.Name))} {(f.Operation == Operation.NotEqual ? "<>" : "=")} {Parameter(command, f.Value)}").ToList();
            return conditions?.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "";
        }

        private static Filter Equal(string name, string value) => new()
        {
            Query = new FilterGroup { Fields = new List<FilterField> { new() { Name = name, Operation = Operation.Equal, Value = value } } }
        };

        private static string IdOf(IDictionary<string, object> data) =>
            data.FirstOrDefault(x => x.Key.Equals(IdColumn, StringComparison.OrdinalIgnoreCase)).Value is { } id && Value(id) is { } v && v.ToString() != ""
                ? v.ToString()
                : null;

        /// <summary>
        /// Wraps in double quotes and doubles inner ones, e.g. a"b becomes "a""b".
        /// </summary>
        private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Text, LongText and StandardDate fall to TEXT.
        /// </summary>
        private static string SqlType(Field field) => field.FieldType switch
        {
            FieldType.Int or FieldType.Boolean => "INTEGER",
            FieldType.Decimal or FieldType.Number => "NUMERIC",
            _ => "TEXT"
        };

        /// <summary>Values from JSON input arrive as JsonElement.</summary>
        private static object Value(object value) => value switch
        {
            JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
            JsonElement { ValueKind: JsonValueKind.True or JsonValueKind.False } e => e.GetBoolean(),
            JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
            JsonElement e => e.GetRawText(),
            Guid g => g.ToString(),
            _ => value
        };

        private static string Parameter(DbCommand command, object value)
        {
            var parameter = command.CreateParameter();
            // Names come from the current parameter count, so each call on a command gets the next
            // name: @p0, @p1 and so on.
            parameter.ParameterName = "@p" + command.Parameters.Count;
            // Values pass through Value, and null becomes DBNull so the provider binds SQL NULL.
            parameter.Value = Value(value) ?? DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter.ParameterName;
        }

        private DbCommand NewCommand()
        {
            var connection = _dbContext.Database.GetDbConnection();
            // The context's connection is opened when needed and not closed here, so later
            // commands reuse it.
            if (connection.State != ConnectionState.Open) connection.Open();
            return connection.CreateCommand();
        }

        private static Task<int> ExecuteAsync(DbCommand command) => command.ExecuteNonQueryAsync();

        /// <summary>
        /// Without a TableInfo, as LoadAsync calls it, no Boolean conversion is done.
        /// </summary>
        private static async Task<List<IDictionary<string, object>>> ReadAsync(DbCommand command, TableInfo table = null)
        {
            var rows = new List<IDictionary<string, object>>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var row = new Dictionary<string, object>();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    // A Boolean field's INTEGER column (1/0, or text true/false) reads back as a bool, as a bit column does.
                    if (table?.Columns.Any(c => c.Code == reader.GetName(i) && c.FieldType == FieldType.Boolean) == true)
                        value = value switch { long number => number != 0, string text when bool.TryParse(text, out var flag) => flag, _ => value };
                    // Keys are the reader's column names, which for table queries are the stored
                    // codes chosen through Column or the definition.
                    row[reader.GetName(i)] = value;
                }
                rows.Add(row);
            }
            return rows;
        }
    }
}
