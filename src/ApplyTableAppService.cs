/*
 * Serves the low-code "apply table" records: standard CRUD with permission names, plus reads that
 * combine apply-tables with their table and field definitions, and checks of stored rows against
 * configured rules. TableListAsync and GetFieldListAsync join apply records with their definitions
 * in single queries. StructDataAsync builds a nested view of one enabled table group: tables,
 * their field groups and fields, and the rows matching a business key. CheckDataAsync validates
 * one row's values against the rules that GetFieldListAsync collects. SpeedCheckDataAsync walks
 * every group of a provider, checking row-count rules and then running CheckDataAsync on each
 * stored row.
 */
using IxvoLio.Abp.LowCode.Dtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyTableDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;
using Aspose.Cells;
using Aspose.Words;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using IxvoLio.Abp.LowCode.Dtos.ApplyFieldDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyFieldGroupDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyTableGroupDtos;
using IxvoLio.Abp.LowCode.Enums;
using Volo.Abp.Domain.Repositories;

namespace IxvoLio.Abp.LowCode
{
    /// <summary>
    /// Inherits Guid-keyed CRUD from the ABP CrudAppService base, with lists mapped to
    /// ApplyTableListDto and create and update taking CreateOrUpdateApplyTableDto.
    /// </summary>
    public class ApplyTableAppService : CrudAppService<ApplyTable, ApplyTableDto, Guid, ApplyTableListDto, CreateOrUpdateApplyTableDto>, IApplyTableAppService
    {
        private readonly IApplyRepository _applyRepository;
        private readonly IApplyTableGroupRepository _applyTableGroupRepository;
        private readonly IApplyTableRepository _applyTableRepository;
        private readonly IApplyFieldGroupRepository _applyFieldGroupRepository;
        private readonly IApplyFieldRepository _applyFieldRepository;
        private readonly ITableRepository _tableRepository;
        private readonly IFieldRepository _fieldRepository;
        private readonly IDataModelRepository _dataModelRepository;

        public ApplyTableAppService(
            IApplyRepository applyRepository,
            IApplyTableGroupRepository applyTableGroupRepository,
            IApplyTableRepository repository,
            IApplyFieldGroupRepository applyFieldGroupRepository,
            IApplyFieldRepository applyFieldRepository,
            ITableRepository tableRepository,
            IFieldRepository fieldRepository,
            IDataModelRepository dataModelRepository)
        : base(repository)
        {

            _applyRepository = applyRepository;
            _applyTableGroupRepository = applyTableGroupRepository;
            // The same repository goes to the base class and is also kept here, so the custom
            // methods can call its own queries, ApplyTableAsync and QueryPropertyAsync.
            _applyTableRepository = repository;
            _applyFieldGroupRepository = applyFieldGroupRepository;
            _applyFieldRepository = applyFieldRepository;
            _tableRepository = tableRepository;
            _fieldRepository = fieldRepository;
            _dataModelRepository = dataModelRepository;

            // Get and list share the read permission, while create, edit and delete each need
            // their own.
            GetPolicyName = "LowCode.ApplyTable";
            GetListPolicyName = "LowCode.ApplyTable";
            CreatePolicyName = "LowCode.ApplyTable.Create";
            UpdatePolicyName = "LowCode.ApplyTable.Edit";
            DeletePolicyName = "LowCode.ApplyTable.Delete";
        }

        [Authorize("LowCode.ApplyTable")]
        public async Task<ApplyTableDto> ApplyTableAsync(Guid applyTableId)
        {
            // Loads through the repository's own ApplyTableAsync query; StructDataAsync relies on
            // the ApplyFieldGroups of the mapped DTO.
            var applyTable = await _applyTableRepository.ApplyTableAsync(applyTableId);
            return ObjectMapper.Map<ApplyTable, ApplyTableDto>(applyTable);
        }

        /// <summary>
        /// 模型列表
        /// </summary>
        /// <param name="appTableGroupId"></param>
        /// <returns></returns>
        public async Task<List<TableDetailDto>> TableListAsync(Guid appTableGroupId)
        {
            // Both queryables stay deferred, so the filter and join below run as one query when
            // ToList executes.
            var queryTable = await _tableRepository.GetQueryableAsync();
            var applyTables = await _applyTableRepository.GetQueryableAsync();
            //join语句
            List<TableDetailDto> entitys =
                    applyTables
                    .Where(at => at.ApplyTableGroupId == appTableGroupId)
                    .Join(queryTable,
                    applyTable => applyTable.TableId,
                    table => table.Id,
                    (applyTable, table) => new TableDetailDto
                    {
                        Id = table.Id,
                        Code = table.Code,
                        Name = table.Name,
                        Category = table.Category,
                        Flag = table.Flag,
                        SortIndex = table.SortIndex,
                        Remark = table.Remark,
                        Published = table.Published,
                        Single = table.Single,
                        IsSystem = table.IsSystem,
                        ApplyTableId = applyTable.Id,
                        Rules = applyTable.Rules,
                        ApplyTableGroupId = applyTable.ApplyTableGroupId
                    }).ToList();
            return entitys;
        }


        /// <summary>
        /// 结构化数据
        /// </summary>
        /// <returns></returns>
        public async Task<object> StructDataAsync(string providerKey, Guid tableGroupId, string bussinessVal, string bussinessKey = "ParentId")
        {
            // The apply is only checked for existence here; a missing provider key configuration
            // stops the call with a user-facing error.
            var apply = await _applyRepository.FindAsync(a => a.ProviderKey == providerKey);
            if (apply is null) throw new UserFriendlyException("没有配置指标组！");

            // The group must exist and have Flag equal to 1, which the error message treats as
            // enabled.
            var tableGroup = await _applyTableGroupRepository.FindAsync(atg => atg.Id == tableGroupId && atg.Flag == 1);
            if (tableGroup is null) throw new UserFriendlyException("没有对应的指标组或未启用！");

            var result = ObjectMapper.Map<ApplyTableGroup, StructDataDto>(tableGroup);
            result.TableStructAndData = new List<TableStructAndData>(tableGroup.ApplyTables.Count);
            //指标列表
            var tableIds = tableGroup.ApplyTables.Select(at => at.TableId);
            // Tables are fetched by the ids the group references; an id with no Table record
            // produces no entry in the result.
            var tables = await _tableRepository.GetListAsync(t => tableIds.Contains(t.Id));
            // A single equality condition on the business key restricts stored rows. With the
            // defaults, rows whose ParentId equals bussinessVal are returned.
            var filter = new Filter
            {
                Query = new FilterGroup
                {
                    Conjunction = Conjunction.And,
                    Fields = new List<FilterField>
                         {
                             new FilterField
                             {
                                 Name =bussinessKey,
                                 Operation= Operation.Equal,
                                 Value = bussinessVal
                             }
                         }
                }
            };
            foreach (var tableItem in tables) //循环填充指标数据
            {
                var tableStruct = ObjectMapper.Map<Table, TableStructAndData>(tableItem);
                tableStruct.FieldGroupStruct = new List<FieldGroupStruct>();
                //1.获取填充的数据
                tableStruct.Data = await _dataModelRepository.GetListAsync(tableItem.Id, filter);
                //2.获取指标下数据表的字段数据
                var applyTable = await ApplyTableAsync(tableGroup.ApplyTables.First(at => at.TableId == tableItem.Id).Id);
                if (applyTable is not null && !applyTable.ApplyFieldGroups.IsNullOrEmpty()) //有字段组
                {
                    foreach (var g in applyTable.ApplyFieldGroups)
                    {
                        var fg = ObjectMapper.Map<ApplyFieldGroupDto, FieldGroupStruct>(g);
                        fg.FieldStruct = new List<FieldStruct>();
                        // Each field group is loaded again as an entity to reach its ApplyFields,
                        // which the mapped DTO is not read for.
                        var fieldgroup = await _applyFieldGroupRepository.GetAsync(g.Id);
                        if (fieldgroup is not null && !fieldgroup.ApplyFields.IsNullOrEmpty())
                        {
                            foreach (var item in fieldgroup.ApplyFields)
                            {
                                // One field lookup per apply field, so query count grows with the
                                // number of fields. Unlike GetFieldListAsync, fields are not
                                // filtered by Flag here.
                                var f = await _fieldRepository.GetAsync(item.FieldId);
                                FieldStruct fs = ObjectMapper.Map<Field, FieldStruct>(f);
                                fg.FieldStruct.Add(fs);
                            }
                        }
                        tableStruct.FieldGroupStruct.Add(fg);
                    }
                }
                result.TableStructAndData.Add(tableStruct);
            }
            // The structure is returned as object: group data with its tables, each holding rows
            // and field groups with fields.
            return result;
        }

        /// <summary>
        /// 填充数据验证
        /// </summary>
        /// <param name="checkDataDto"></param>
        /// <returns></returns>
        public async Task<List<string>> CheckDataAsync(CheckDataDto checkDataDto)
        {
            // Returns null, not an empty list, when the table has no configured fields.
            // SpeedCheckDataAsync treats that null as no messages.
            var fieldList = await GetFieldListAsync(checkDataDto.TableGroupId, checkDataDto.TableId);
            if (fieldList.IsNullOrEmpty()) return null;
            List<string> checkResult = new List<string>(30);
            foreach (KeyValuePair<string, object?> kv in checkDataDto.Data)
            {
                // Keys are matched to field codes case-insensitively by lowercasing both sides.
                // Keys with no matching field are ignored, and if two fields share a code the
                // first wins.
                var target = fieldList.FirstOrDefault(f => f.Code.ToLower() == kv.Key.ToLower());
                if (target is not null && !target.Rules.IsNullOrEmpty())
                {
                    // A blank value (null, empty or whitespace) runs only Required rules, while a
                    // non-blank value runs all rules. For example, "" with Required and Regular
                    // rules evaluates only Required, which adds its Tip.
                    foreach (var rule in target.Rules.Where(r => !string.IsNullOrWhiteSpace(kv.Value?.ToString()) || r.VerifyType == VerifyType.Required))
                    {
                        var checkvalue = kv.Value;
                        switch (rule.VerifyType)
                        {
                            case VerifyType.Required: //必填
                                if (string.IsNullOrWhiteSpace(checkvalue?.ToString()))
                                {
                                    checkResult.Add(rule.Tip);
                                }
                                break;
                            case VerifyType.Regular: //正则
                                // Regular applies to Text, LongText, Int and Decimal fields and is
                                // skipped when the pattern is blank. IsMatch succeeds on a match
                                // anywhere, so "\d+" accepts "a1" unless the pattern is anchored.
                                if (target.FieldType == Enums.FieldType.Text || target.FieldType == Enums.FieldType.LongText || target.FieldType == Enums.FieldType.Int || target.FieldType == Enums.FieldType.Decimal)
                                {
                                    var checkStr = checkvalue.ToString();
                                    if (!string.IsNullOrWhiteSpace(rule.VerifyValue) && !Regex.IsMatch(checkStr, rule.VerifyValue))
                                    {
                                        checkResult.Add(rule.Tip);
                                    }
                                };
                                break;
                            case VerifyType.Equal: //等于
                                // Equal compares the value's string form to VerifyValue exactly
                                // and case-sensitively. Decimal fields are not checked.
                                if (target.FieldType == Enums.FieldType.Text || target.FieldType == Enums.FieldType.LongText || target.FieldType == Enums.FieldType.Int)
                                {
                                    if (checkvalue.ToString() != rule.VerifyValue)
                                    {
                                        checkResult.Add(rule.Tip);
                                    }
                                };
                                break;
                            case VerifyType.Greater: //大于等于
                                if (target.FieldType == Enums.FieldType.Int)
                                {
                                    // Greater means greater-or-equal: with VerifyValue "18", "17"
                                    // fails, "18" passes, and a non-numeric value like "abc" fails
                                    // because parsing fails. long.Parse throws if the rule's own
                                    // value is not an integer.
                                    var parsed = long.TryParse(checkvalue.ToString(), out var lastDataValue);
                                    var verifyValue = long.Parse(rule.VerifyValue);
                                    if (!parsed || lastDataValue < verifyValue)
                                    {
                                        checkResult.Add(rule.Tip);
                                    }
                                };
                                break;
                            case VerifyType.Less:  //小于等于
                                if (target.FieldType == Enums.FieldType.Int)
                                {
                                    // Mirror of Greater: with VerifyValue "10", "11" fails, "10"
                                    // passes, and unparsable input also fails.
                                    var parsed = long.TryParse(checkvalue.ToString(), out var lastDataValue);
                                    var verifyValue = long.Parse(rule.VerifyValue);
                                    if (!parsed || lastDataValue > verifyValue)
                                    {
                                        checkResult.Add(rule.Tip);
                                    }
                                };
                                break;
                            // Other verify types add nothing.
                            default:
                                break;
                        }
                    }
                }
            }
            // Holds one Tip per failed rule, so a field breaking two rules adds two entries. An
            // empty list means every rule passed.
            return checkResult;
        }

        private async Task<List<FieldStruct>> GetFieldListAsync(Guid tableGroupId, Guid tableId)
        {
            // Loads apply-tables matching both the group and the table with their ApplyFieldGroups
            // included. FirstOrDefault keeps the first match.
            var appTableQuery = await _applyTableRepository.QueryPropertyAsync(t => t.ApplyFieldGroups, at => at.ApplyTableGroupId == tableGroupId && at.TableId == tableId);
            var appTable = appTableQuery
            .FirstOrDefault();
            if (appTable is not null && !appTable.ApplyFieldGroups.IsNullOrEmpty())
            {
                var applyFieldQuery = await _applyFieldRepository.GetQueryableAsync();
                var fieldQuery = await _fieldRepository.GetQueryableAsync();

                // Takes apply fields from any of the table's field groups and inner-joins enabled
                // fields (Flag equal to 1), so disabled fields and their rules are left out. Rules
                // come from the apply field, so one field can carry different rules in different
                // groups.
                var result = applyFieldQuery
                 .Where(af => appTable.ApplyFieldGroups.Select(afg => afg.Id).Contains(af.ApplyFieldGroupId))
                 .Join(fieldQuery.Where(f => f.Flag == 1),
                 af => af.FieldId,
                 f => f.Id,
                 (af, f) => new FieldStruct
                 {
                     Id = f.Id,
                     Code = f.Code,
                     Name = f.Name,
                     Flag = f.Flag,
                     Remark = f.Remark,
                     SortIndex = f.SortIndex,
                     Published = f.Published,
                     Size = f.Size,
                     Scale = f.Scale,
                     DefaultValue = f.DefaultValue,
                     FieldType = f.FieldType,
                     Format = f.Format,
                     Rules = af.Rules
                 }).ToList();
                return result;
            }
            // Null when no apply-table matches or it has no field groups.
            return null;
        }

        /// <summary>
        /// 极速填充数据验证
        /// </summary>
        /// <param name="providerKey"></param>
        /// <param name="bussinessVal"></param>
        /// <param name="bussinessKey"></param>
        /// <returns></returns>
        public async Task<List<string>> SpeedCheckDataAsync(string providerKey, string bussinessVal, string bussinessKey = "ParentId")
        {
            // WhereIf adds the provider-key condition only for a non-blank key. A blank key takes
            // the first apply of the unfiltered set, with no ordering given.
            var apply = (await _applyRepository.GetQueryableAsync()).WhereIf(!string.IsNullOrWhiteSpace(providerKey), apply => apply.ProviderKey == providerKey).FirstOrDefault();
            // Null rather than an empty list when there is no apply or it has no table groups.
            if (apply is null || apply.ApplyTableGroups.IsNullOrEmpty()) return null;

            // Same single-condition business-key filter as StructDataAsync, used for both counting
            // and loading rows.
            var filter = new Filter
            {
                Query = new FilterGroup
                {
                    Conjunction = Conjunction.And,
                    Fields = new List<FilterField>
                         {
                             new FilterField
                             {
                                 Name =bussinessKey,
                                 Operation= Operation.Equal,
                                 Value = bussinessVal
                             }
                         }
                }
            };
            List<string> checkResult = new List<string>(30);
            var tableGroupIdList = apply.ApplyTableGroups.Select(atg => atg.Id);
            var applyTableQuery = await _applyTableRepository.GetQueryableAsync();
            foreach (var tableGroupId in tableGroupIdList)
            {
                // Deferred query: it executes when enumerated below, and its TableId projection is
                // used inside the Contains of the table lookup.
                var appTableList = applyTableQuery.Where(at => at.ApplyTableGroupId == tableGroupId);

                var appTableIdlist = appTableList.Select(at => at.TableId);
                var tableList = await _tableRepository.GetListAsync(t => appTableIdlist.Contains(t.Id));
                foreach (var appTable in appTableList)
                {
                    // The table may be missing, in which case table?.Name leaves the name empty in
                    // the messages.
                    var table = tableList.FirstOrDefault(t => t.Id == appTable.TableId);
                    // The apply-table's own Rules limit how many rows exist, and the count is
                    // fetched once per apply-table.
                    if (!appTable.Rules.IsNullOrEmpty())
                    {//没数据时验证通用规则
                        var noValuesRules = appTable.Rules;
                        var lastDataCount = await _dataModelRepository.GetCountAsync(appTable.TableId, filter);
                        foreach (var item in noValuesRules)
                        {
                            switch (item.VerifyType)
                            {
                                // At least N rows: VerifyValue "2" with one stored row adds a
                                // message showing both numbers. Only Greater and Less are counted;
                                // other types are skipped.
                                case VerifyType.Greater: //大于等于
                                    var limitDataCount = long.Parse(item.VerifyValue);
                                    if (lastDataCount < limitDataCount)
                                    {
                                        checkResult.Add($"{table?.Name}指标至少填写{limitDataCount}条，已填写{lastDataCount}条！");
                                    }
                                    break;
                                case VerifyType.Less:  //小于等于
                                    // At most N rows: VerifyValue "3" with four stored rows adds a
                                    // message.
                                    var limitDataCount1 = long.Parse(item.VerifyValue);
                                    if (lastDataCount > limitDataCount1)
                                    {
                                        checkResult.Add($"{table?.Name}指标最多填写{limitDataCount1}条，已填写{lastDataCount}条！");
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    // Each stored row is validated by CheckDataAsync with this group and table, so
                    // field rules run once per row.
                    var lastData = await _dataModelRepository.GetListAsync(appTable.TableId, filter);
                    foreach (var data in lastData)
                    {
                        var checkResult2 = await CheckDataAsync(new CheckDataDto
                        {
                            TableGroupId = tableGroupId,
                            TableId = appTable.TableId,
                            Data = data
                        });
                        // A null result from CheckDataAsync, meaning no configured fields,
                        // contributes nothing. Each message is prefixed with the table name.
                        foreach (var item in checkResult2 ?? new List<string>())
                        {
                            checkResult.Add(table?.Name + "指标验证异常信息:" + item + "！");
                        }
                    }

                }
            }
            // Collects count and field messages from all groups; an empty list means nothing
            // failed.
            return checkResult;
        }

    }
}
