/*
 * Loads active system parameters through a two-block join query against the parameter catalog,
 * returning an error code string and the rows through an out list. MainTable names the
 * tb_sys_param entity type.
 */
using System.Collections.Generic;
using OT.COM.ArsenalDB;
using SoldierData.EnterprizeV4;

namespace CounsellorBL.Helper
{
    public class ParameterHelper : DBService
    {
        public override string MainTable
        {
            get { return typeof(tb_sys_param).Name; }
        }

        public static string FetchByParamcatalog(string i_sParamCatelog, out List<tb_sys_param> o_lp)
        {
            string sResult = null;
            List<tb_sys_param> lpResult = null;
            var jcc = new QueryJsonElementCollection();
            // The catalog block filters by catalog name and status_flag 1; it is added first and
            // then used as the join table of the parameter block.
            var qje_psc = jcc.GetInst();
            qje_psc.table = "EnterprizeV4.tb_sys_paramcatalog";
            qje_psc.wherecols = WhereNode.GenNode<tb_sys_paramcatalog>(f =>
                f.name == i_sParamCatelog && f.status_flag == 1);
            jcc.Add(qje_psc);
            var qje_p = jcc.GetInst();
            qje_p.table = "EnterprizeV4.tb_sys_param";
            qje_p.displaycols = EntityBase.GetAllColumnName(typeof(tb_sys_param));
            qje_p.wherecols = WhereNode.GenNode<tb_sys_param>(f => f.status_flag == 1);
            qje_p.jointype = "LEFT JOIN";
            qje_p.jointable = qje_psc;
            // Pairs the parameter block's paramcatalog column with the catalog's uid.
            qje_p.joincols = new Dictionary<string, string> {{"paramcatalog", "uid"}};
            jcc.Add(qje_p);
            Command cmd_select;
            sResult = MakeSelectJoinByBlocks(jcc, out cmd_select);
            lpResult = ArsenalDBMgr.GetInst(cmd_select).RunQueryList<tb_sys_param>(cmd_select);
            // On a failed run the command's LastErrorCode replaces the build result.
            if (!cmd_select.IsSuccess)
            {
                sResult = cmd_select.LastErrorCode;
            }

            o_lp = lpResult;
            return sResult;
        }
    }
}
