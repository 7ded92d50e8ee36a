/*
 * Handles the removal of a profile (Perfil) from an audience's rules. First the RegraExclusao
 * strategy deletes or end-dates the open memberships of users with that profile. Then UpdateRules
 * clears the profile from the audience's rules. The order matters because both strategy queries
 * find the profile through RegraPublicoAlvo.Perfil, and UpdateRules sets that column to NULL.
 */
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorRegraPublicoPerfilExcluido : HandleMessageBase<RegraPublicoPerfilRemovido>
    {
        private ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ConsumidorRegraPublicoPerfilExcluido(IDbContext dbContext) : base(dbContext)
        {
        }

        protected override void Process(RegraPublicoPerfilRemovido message)
        {
            _log.Debug($"[DEBUG] Mensagem para {message.RegraExclusao} perfil '{message.Perfil}' do publico '{message.IdPublico}'.");

            // "Correcao" deletes memberships and "Atualizacao" end-dates them. Any other
            // RegraExclusao value throws at lookup; Watcher logs the error and rethrows it.
            var handlers = new Dictionary<string, Func<int, string, int>>
            {
                {"Correcao", DeleteGroupFromRole},
                {"Atualizacao", UpdateGroupFromRole},
            };

            Watcher.Run(() =>
            {
                // Runs before UpdateRules, while the rules still carry the profile the strategy's
                // subquery looks for.
                handlers[message.RegraExclusao].Invoke(message.IdPublico, message.Perfil);
                // Clearing Perfil here leaves the rule rows in place and only detaches the profile
                // from them.
                UpdateRules(message.IdPublico, message.Perfil);
            }, ex =>
            {
                _log.Error("Ops! Algo inesperado aconteceu", ex);
            }, true);
        }

        /// <summary>
        /// Sets Perfil to NULL on every rule of audience id that has the given profile. Returns the
        /// number of rules changed. No transaction argument is passed.
        /// </summary>
        private int UpdateRules(int id, string role)
        {
            return _dbContext.Execute(@"UPDATE r
                                  SET Perfil = NULL
                                 FROM RegraPublicoAlvo r
                                 JOIN RegraPublicoAlvoPublicos rp
                                   ON r.Id = rp.IdRegra
                                WHERE IdPublicoAlvo = @IdPublico
                                  AND r.Perfil = @Perfil", new { IdPublico = id, Perfil = role });
        }

        private int DeleteGroupFromRole(int id, string role)
        {
            // Subquery d yields the profile value only if at least one of the audience's rules
            // carries it. When no rule matches, the join is empty and nothing is deleted. Only
            // open memberships (DataFinal NULL) are removed.
            return _dbContext.Execute(@"DELETE upa
                                 FROM Usuario u
                                 JOIN (SELECT DISTINCT r.Perfil
		                                 FROM RegraPublicoAlvoPublicos rp
		                                 JOIN RegraPublicoAlvo r
		                                   ON r.Id = rp.IdRegra
		                                WHERE IdPublicoAlvo = @IdPublico
                                          AND r.Perfil = @Perfil) d
                                   ON u.Perfil = d.Perfil
                                 JOIN UsuarioPublicoAlvo upa
                                   ON u.IdPessoa = upa.IdUsuario
                                WHERE upa.IdPublicoAlvo = @IdPublico
                                  AND upa.DataFinal IS NULL", new { IdPublico = id, Perfil = role });
        }

        private int UpdateGroupFromRole(int id, string role)
        {
            // Same user selection as DeleteGroupFromRole, but the open memberships are closed with
            // GETDATE() and the rows are kept.
            return _dbContext.Execute(@"UPDATE upa
                                  SET DataFinal = GETDATE()
                                 FROM Usuario u
                                 JOIN (SELECT DISTINCT r.Perfil
		                                 FROM RegraPublicoAlvoPublicos rp
		                                 JOIN RegraPublicoAlvo r
		                                   ON r.Id = rp.IdRegra
		                                WHERE IdPublicoAlvo = @IdPublico
                                          AND r.Perfil = @Perfil) d
                                   ON u.Perfil = d.Perfil
                                 JOIN UsuarioPublicoAlvo upa
                                   ON u.IdPessoa = upa.IdUsuario
                                WHERE upa.IdPublicoAlvo = @IdPublico
                                  AND upa.DataFinal IS NULL", new { IdPublico = id, Perfil = role });
        }
    }
}
