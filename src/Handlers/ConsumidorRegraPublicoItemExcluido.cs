/*
 * Reconciles audience memberships when entries are taken out of an audience rule. Both Handle
 * overloads run the same two steps: a strategy picked by RegraExclusao adjusts UsuarioPublicoAlvo,
 * then Remove deletes the rule rows. The strategy methods and Remove share the same dispatch on
 * Tipo. The cargo/departamento/empresa branch builds table and column names from the type text,
 * while unidade, nivel and usuario use fixed tables and columns. Passing a null item id widens
 * every statement from one item to all items of that type within the rule.
 */
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.core.dominio.Core.Extensions;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using log4net;
using Rebus;
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text.RegularExpressions;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    /// <summary>
    /// Consumes both the single-item and the whole-type removal of an audience rule entry. Each
    /// message first applies its RegraExclusao strategy to the memberships, then deletes the rule
    /// rows, both in one transaction.
    /// </summary>
    public class ConsumidorRegraPublicoItemExcluido : IHandleMessages<RegraPublicoItemRemovido>, IHandleMessages<RegraPublicoItensRemovidos>
    {
        /// <summary>
        /// Supplies both the transaction and Execute. Each message's statements get that one
        /// transaction object passed explicitly, so they commit or fail together.
        /// </summary>
        private IDbContext _dbContext;
        /// <summary>
        /// Maps RegraExclusao to a strategy. "Correcao" deletes memberships and "Atualizacao"
        /// closes them with an end date. Any other value makes the dictionary lookup throw
        /// KeyNotFoundException inside Watcher.Run, which rethrows it to the bus.
        /// </summary>
        private readonly IDictionary<string, Func<string, int, int?, int, IDbTransaction, int>> _handlers;

        private ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ConsumidorRegraPublicoItemExcluido(IDbContext dbContext)
        {
            _dbContext = dbContext;
            // The keys use the default string comparer, which is case-sensitive, so a
            // RegraExclusao of "correcao" finds no entry and the lookup throws.
            _handlers = new Dictionary<string, Func<string, int, int?, int, IDbTransaction, int>>
            {
                {"Correcao", DeleteGroupFrom},
                {"Atualizacao", UpdateGroupFrom},
            };
        }

        public void Handle(RegraPublicoItensRemovidos message)
        {
            _log.Debug($"[DEBUG] Mensagem para {message.RegraExclusao} '{message.Tipo}' do publico '{message.IdPublico}'.");

            Watcher.Run(() =>
            {
                using (var transaction = _dbContext.GetCurrentTransaction())
                {
                    // The strategy must run before Remove. Its queries find the affected users by
                    // joining the RegraPublicoAlvo* rows, and Remove deletes exactly those rows.
                    // In the reverse order the join would match nothing and no membership would
                    // change.
                    _handlers[message.RegraExclusao].Invoke(message.Tipo, message.IdPublico, null, message.IdRegra, transaction);
                    Remove(message.Tipo, message.IdPublico, null, message.IdRegra, transaction);
                    // Commit is reached only when both the strategy and Remove return without
                    // throwing. If Tipo matches no branch, both return 0 and an unchanged
                    // transaction is committed.
                    transaction.Commit();
                }
            }, ex =>
            {
                // Runs only when the work above throws. It logs the exception with the message's
                // failure text.
                _log.Error("Ops! Algo inesperado aconteceu", ex);
            }, true);
        }

        /// <summary>
        /// Single-item removal: IdItem narrows each statement to the rule row, and the memberships,
        /// for that one item.
        /// </summary>
        public void Handle(RegraPublicoItemRemovido message)
        {
            _log.Debug($"[DEBUG] Mensagem para {message.RegraExclusao} '{message.Tipo}'({message.IdItem}) do publico '{message.IdPublico}'.");

            Watcher.Run(() =>
            {
                using (var transaction = _dbContext.GetCurrentTransaction())
                {
                    // Same order as the whole-type handler: the memberships are adjusted while the
                    // rule row that produced them still exists.
                    _handlers[message.RegraExclusao].Invoke(message.Tipo, message.IdPublico, message.IdItem, message.IdRegra, transaction);
                    Remove(message.Tipo, message.IdPublico, message.IdItem, message.IdRegra, transaction);
                    transaction.Commit();
                }
            }, ex =>
            {
                _log.Error("Ops! Algo inesperado aconteceu", ex);
            }, true);
        }

        /// <summary>
        /// Deletes the rule rows of one type that belong to rule regraId, for rules linked to
        /// audience id through RegraPublicoAlvoPublicos. Returns the affected row count, or 0 when
        /// type matches no branch. The branches are tried in order and the first match wins.
        /// </summary>
        private int Remove(string type, int id, int? itemId, int regraId, IDbTransaction transaction)
        {
            // The second test requires type to consist of ASCII letters only, because this branch
            // splices type straight into table and column names. For example, "Departamento"
            // yields table RegraPublicoAlvoDepartamento and column IdDepartamento.
            if (type.Match("(cargo|departamento|empresa)", RegexOptions.IgnoreCase) && Regex.IsMatch(type, "^[A-Za-z]+$"))
            {
                // With @ItemId = 7 and type "Cargo", only rows whose IdCargo is 7 are deleted.
                // With @ItemId null, every RegraPublicoAlvoCargo row of the rule goes.
                return _dbContext.Execute($@"DELETE rd
                                            FROM RegraPublicoAlvo{type} rd
                                            JOIN RegraPublicoAlvoPublicos rp
                                              ON rd.IdRegra = rp.IdRegra
                                           WHERE IdPublicoAlvo = @IdPublico AND rd.IdRegra = @RegraId
                                             AND (@ItemId IS NULL OR (@ItemId IS NOT NULL AND rd.Id{type} = @ItemId))", new { IdPublico = id, ItemId = itemId, RegraId = regraId }, transaction);
            }
            else if (type.Match("unidade", RegexOptions.IgnoreCase))
            {
                // Unidade rows are keyed by IdEmpresaUnidade, so the item id is compared against
                // that column.
                return _dbContext.Execute(@"DELETE rd
                                             FROM RegraPublicoAlvoUnidade rd
                                             JOIN RegraPublicoAlvoPublicos rp
                                               ON rd.IdRegra = rp.IdRegra
                                            WHERE IdPublicoAlvo = @IdPublico AND rd.IdRegra = @RegraId
                                              AND (@ItemId IS NULL OR (@ItemId IS NOT NULL AND rd.IdEmpresaUnidade = @ItemId))", new { IdPublico = id, ItemId = itemId, RegraId = regraId }, transaction);
            }
            else if (type.Match("nivel", RegexOptions.IgnoreCase))
            {
                // Nivel rows live in RegraPublicoAlvoCargoNivel and are keyed by
                // IdEmpresaCargoNivel.
                return _dbContext.Execute(@"DELETE rd
                                            FROM RegraPublicoAlvoCargoNivel rd
				                            JOIN RegraPublicoAlvoPublicos rp
					                          ON rd.IdRegra = rp.IdRegra
				                           WHERE IdPublicoAlvo = @IdPublico AND rd.IdRegra = @RegraId
                                              AND (@ItemId IS NULL OR (@ItemId IS NOT NULL AND rd.IdEmpresaCargoNivel = @ItemId))", new { IdPublico = id, ItemId = itemId, RegraId = regraId }, transaction);
            }
            else if (type.Match("usuario", RegexOptions.IgnoreCase))
            {
                // Usuario rows live in RegraPublicoAlvoUsuarioExcecao and are keyed by IdUsuario.
                return _dbContext.Execute(@"DELETE rd
                                            FROM RegraPublicoAlvoUsuarioExcecao rd
				                            JOIN RegraPublicoAlvoPublicos rp
					                          ON rd.IdRegra = rp.IdRegra
				                           WHERE IdPublicoAlvo = @IdPublico AND rd.IdRegra = @RegraId
                                             AND (@ItemId IS NULL OR (@ItemId IS NOT NULL AND rd.IdUsuario = @ItemId))", new { IdPublico = id, ItemId = itemId, RegraId = regraId }, transaction);
            }

            // An unrecognised type changes nothing. The caller still commits.
            return 0;
        }

        /// <summary>
        /// "Correcao" strategy: deletes the open UsuarioPublicoAlvo rows of audience id whose users
        /// match the rule's items of this type. Only rows with DataFinal NULL are removed, so
        /// memberships that were already closed keep their history. Returns the number of rows
        /// deleted.
        /// </summary>
        private int DeleteGroupFrom(string type, int id, int? itemId, int regraId, IDbTransaction transaction)
        {
            if (type.Match("(cargo|departamento|empresa)", RegexOptions.IgnoreCase) && Regex.IsMatch(type, "^[A-Za-z]+$"))
            {
                // Users are matched through their position: Usuario.IdPosicao leads to Posicao,
                // whose Id{type} must be in the DISTINCT set of the rule's items. For "Empresa",
                // positions with IdEmpresa in the rule's RegraPublicoAlvoEmpresa rows qualify.
                return _dbContext.Execute($@"DELETE upa
                                            FROM Posicao p
                                            JOIN Usuario u
                                              ON p.Id = u.IdPosicao
                                            JOIN (SELECT DISTINCT rd.Id{type}
                                                    FROM RegraPublicoAlvoPublicos rp
                                                    JOIN RegraPublicoAlvo{type} rd
                                                      ON rp.IdRegra = rd.IdRegra
                                                   WHERE IdPublicoAlvo = @IdPublico AND rd.IdRegra = @RegraId
                                                     AND (@ItemId IS NULL OR (@ItemId IS NOT NULL AND rd.Id{type} = @ItemId))) d
                                                ON p.Id{type} = d.Id{type}
                                              JOIN UsuarioPublicoAlvo upa
                                                ON u.IdPessoa = upa.IdUsuario
                                             WHERE upa.IdPublicoAlvo = @IdPublico
                                               AND upa.DataFinal IS NULL", new { IdPublico = id, ItemId = itemId, RegraId = regraId }, transaction);
            }
            else if (type.Match("unidade", RegexOptions.IgnoreCase))
            {
                // Unidade matches users directly on Usuario.IdEmpresaUnidade, with no trip through
                // Posicao.
                return _dbContext.Execute(@"DELETE upa
                                            FROM Usuario u
                                            JOIN (SELECT DISTINCT rd.IdEmpresaUnidade
                                                    FROM RegraPublicoAlvoPublicos rp
                                                    JOIN RegraPublicoAlvoUnidade rd
                                                      ON rp.IdRegra = rd.IdRegra
                                                    WHERE IdPublicoAlvo = @IdPublico AND rd.IdRegra = @RegraId
                                                      AND (@ItemId IS NULL OR (@ItemId IS NOT NULL AND rd.IdEmpresaUnidade = @ItemId))) d
                                              ON u.IdEmpresaUnidade = d.IdEmpresaUnidade
                                            JOIN UsuarioPublicoAlvo upa
                                              ON u.IdPessoa = upa.IdUsuario
                                           WHERE upa.IdPublicoAlvo = @IdPublico
                                             AND upa.DataFinal IS NULL", new { IdPublico = id, ItemId = itemId, RegraId = regraId }, transaction);
            }
            else if (type.Match("nivel", RegexOptions.IgnoreCase))
            {
                // Nivel walks three tables: the rule's levels select EmpresaCargoNivel, then Cargo
                // rows on those levels, then Posicao rows holding those cargos. Users whose
                // IdPosicao is in that set lose the membership.
                return _dbContext.Execute(@"DELETE upa
                                          FROM Usuario u
                                          JOIN (SELECT DISTINCT p.Id 
                                                  FROM Posicao p
		                                          JOIN Cargo c
			                                        ON p.IdCargo = c.Id
		                                          JOIN EmpresaCargoNivel ecn
			                                        ON c.IdEmpresaCargoNivel = ecn.Id
		                                          JOIN (SELECT DISTINCT
					                                           rd.IdEmpresaCargoNivel
				                                          FROM RegraPublicoAlvoPublicos rp
				                                          JOIN RegraPublicoAlvoCargoNivel rd
					                                        ON rp.IdRegra = rd.IdRegra
				                                         WHERE IdPublicoAlvo = @IdPublico AND rd.IdRegra = @RegraId
                                                           AND (@ItemId IS NULL OR (@ItemId IS NOT NULL AND rd.IdEmpresaCargoNivel = @ItemId))) d
			                                        ON ecn.Id = d.IdEmpresaCargoNivel) t
	                                        ON u.IdPosicao = t.Id
                                          JOIN UsuarioPublicoAlvo upa
                                            ON u.IdPessoa = upa.IdUsuario
                                         WHERE upa.IdPublicoAlvo = @IdPublico
                                           AND upa.DataFinal IS NULL", new { IdPublico = id, ItemId = itemId, RegraId = regraId }, transaction);
            }
            else if (type.Match("usuario", RegexOptions.IgnoreCase))
            {
                // Usuario exceptions name users directly, so the rule's IdUsuario values are
                // joined to Usuario.IdPessoa.
                return _dbContext.Execute(@"DELETE upa
                                          FROM Usuario u
                                          JOIN (SELECT DISTINCT rd.IdUsuario
                                                  FROM RegraPublicoAlvoPublicos rp
                                                  JOIN RegraPublicoAlvoUsuarioExcecao rd
                                                    ON rp.IdRegra = rd.IdRegra
                                                 WHERE IdPublicoAlvo = @IdPublico AND rd.IdRegra = @RegraId
                                                   AND (@ItemId IS NULL OR (@ItemId IS NOT NULL AND rd.IdUsuario = @ItemId))) d
                                            ON u.IdPessoa = d.IdUsuario
                                          JOIN UsuarioPublicoAlvo upa
                                            ON u.IdPessoa = upa.IdUsuario
                                         WHERE upa.IdPublicoAlvo = @IdPublico
                                           AND upa.DataFinal IS NULL", new { IdPublico = id, ItemId = itemId, RegraId = regraId }, transaction);
            }

            // Unknown type: no membership is touched and 0 is returned.
            return 0;
        }

        /// <summary>
        /// "Atualizacao" strategy: closes matching open memberships by setting DataFinal to the
        /// database's GETDATE(), instead of deleting them. Because only rows with DataFinal NULL
        /// are touched, running it twice does not restamp rows closed earlier. Returns the number
        /// of rows updated.
        /// </summary>
        private int UpdateGroupFrom(string type, int id, int? itemId, int regraId, IDbTransaction transaction)
        {
            if (type.Match("(cargo|departamento|empresa)", RegexOptions.IgnoreCase) && Regex.IsMatch(type, "^[A-Za-z]+$"))
            {
                // Here the item filter sits in the join condition on the subquery rather than
                // inside it. Because the join is inner, the set of matched users is the same as in
                // DeleteGroupFrom.
                return _dbContext.Execute($@"UPDATE upa
                                       SET DataFinal = GETDATE()
                                    FROM Posicao p
                                    JOIN Usuario u
                                    ON p.Id = u.IdPosicao
                                    JOIN (SELECT DISTINCT rd.Id{type}
                                            FROM RegraPublicoAlvoPublicos rp
                                            JOIN RegraPublicoAlvo{type} rd
                                              ON rp.IdRegra = rd.IdRegra
                                           WHERE IdPublicoAlvo = @IdPublico AND rd.IdRegra = @RegraId) d
                                              ON p.Id{type} = d.Id{type}
                                             AND (@ItemId IS NULL OR (@ItemId IS NOT NULL AND d.Id{type} = @ItemId))
                                    JOIN UsuarioPublicoAlvo upa
                                      ON u.IdPessoa = upa.IdUsuario
                                   WHERE upa.IdPublicoAlvo = @IdPublico
                                     AND upa.DataFinal IS NULL", new { IdPublico = id, ItemId = itemId, RegraId = regraId }, transaction);
            }
            else if (type.Match("unidade", RegexOptions.IgnoreCase))
            {
                // Unidade is matched on Usuario.IdEmpresaUnidade, with the item filter applied to
                // d.IdEmpresaUnidade in the join.
                return _dbContext.Execute(@"UPDATE upa
                                       SET DataFinal = GETDATE()
                                      FROM Usuario u
                                      JOIN (SELECT DISTINCT
                                                   rd.IdEmpresaUnidade
                                              FROM RegraPublicoAlvoPublicos rp
                                              JOIN RegraPublicoAlvoUnidade rd
                                                ON rp.IdRegra = rd.IdRegra
                                             WHERE IdPublicoAlvo = @IdPublico AND rd.IdRegra = @RegraId) d
                                        ON u.IdEmpresaUnidade = d.IdEmpresaUnidade
                                       AND (@ItemId IS NULL OR (@ItemId IS NOT NULL AND d.IdEmpresaUnidade = @ItemId))
                                      JOIN UsuarioPublicoAlvo upa
                                        ON u.IdPessoa = upa.IdUsuario
                                     WHERE upa.IdPublicoAlvo = @IdPublico
                                       AND upa.DataFinal IS NULL", new { IdPublico = id, ItemId = itemId, RegraId = regraId }, transaction);
            }
            else if (type.Match("nivel", RegexOptions.IgnoreCase))
            {
                // Same level→cargo→position walk as in DeleteGroupFrom. The item filter narrows d
                // while it is being joined to EmpresaCargoNivel, before positions are collected.
                return _dbContext.Execute(@"UPDATE upa
                                       SET DataFinal = GETDATE()
                                      FROM Usuario u
                                      JOIN (SELECT DISTINCT p.Id 
                                              FROM Posicao p
		                                      JOIN Cargo c
			                                    ON p.IdCargo = c.Id
		                                      JOIN EmpresaCargoNivel ecn
			                                    ON c.IdEmpresaCargoNivel = ecn.Id
		                                      JOIN (SELECT DISTINCT
					                                       rd.IdEmpresaCargoNivel
				                                      FROM RegraPublicoAlvoPublicos rp
				                                      JOIN RegraPublicoAlvoCargoNivel rd
					                                    ON rp.IdRegra = rd.IdRegra
				                                     WHERE IdPublicoAlvo = @IdPublico AND rd.IdRegra = @RegraId) d
			                                    ON ecn.Id = d.IdEmpresaCargoNivel
                                               AND (@ItemId IS NULL OR (@ItemId IS NOT NULL AND d.IdEmpresaCargoNivel = @ItemId))) t
	                                    ON u.IdPosicao = t.Id
                                      JOIN UsuarioPublicoAlvo upa
                                        ON u.IdPessoa = upa.IdUsuario
                                     WHERE upa.IdPublicoAlvo = @IdPublico
                                       AND upa.DataFinal IS NULL", new { IdPublico = id, ItemId = itemId, RegraId = regraId }, transaction);
            }
            else if (type.Match("usuario", RegexOptions.IgnoreCase))
            {
                // Exception users are joined on IdPessoa, and the optional item narrows them to a
                // single IdUsuario.
                return _dbContext.Execute(@"UPDATE upa
                                           SET DataFinal = GETDATE()
                                          FROM Usuario u
                                          JOIN (SELECT DISTINCT rd.IdUsuario
                                                  FROM RegraPublicoAlvoPublicos rp
                                                  JOIN RegraPublicoAlvoUsuarioExcecao rd
                                                    ON rp.IdRegra = rd.IdRegra
                                                 WHERE IdPublicoAlvo = @IdPublico AND rd.IdRegra = @RegraId) d
                                            ON u.IdPessoa = d.IdUsuario
                                           AND (@ItemId IS NULL OR (@ItemId IS NOT NULL AND d.IdUsuario = @ItemId))
                                          JOIN UsuarioPublicoAlvo upa
                                            ON u.IdPessoa = upa.IdUsuario
                                         WHERE upa.IdPublicoAlvo = @IdPublico
                                           AND upa.DataFinal IS NULL", new { IdPublico = id, ItemId = itemId, RegraId = regraId }, transaction);
            }

            // Unknown type leaves memberships unchanged and returns 0.
            return 0;
        }
    }
}
