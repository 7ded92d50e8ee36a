/*
 * Handles a bus message confirming a target-audience rule. It first inserts the users the rule
 * matches into UsuarioPublicoAlvo, then runs two stored procedures that deal with trails. Process
 * fixes the order: ApplyRule gets the message's Id, and InserirUsuariosNaTrilha runs only after it
 * returns. Both steps use the _dbContext given to the base class. A failure in either step is
 * logged with the rule id and passed back to the caller.
 */
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using System;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorRegraPublicoAlvoConfirmada : HandleMessageBase<RegraPublicoAlvoConfirmada>
    {
        /// <summary>
        /// GetCurrentMethod().DeclaringType resolves to this class, so log entries are tagged with
        /// the handler's own type.
        /// </summary>
        private log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The context goes to the base class, which exposes it as the _dbContext used by both
        /// database steps.
        /// </summary>
        public ConsumidorRegraPublicoAlvoConfirmada(IDbContext dbContext) : base(dbContext)
        { }

        /// <summary>
        /// Any exception is logged and rethrown, so a failed rule is retried through the bus.
        /// </summary>
        protected override void Process(RegraPublicoAlvoConfirmada message)
        {
            _log.Debug($"[DEBUG] Mensagem para confirmar regra ({message.Id}) de publico recebida.");
            try
            {
                // The int returned by ApplyRule is ignored. If the insert throws, the trail
                // procedures are not run.
                ApplyRule(message.Id);
                InserirUsuariosNaTrilha();
            }
            catch(Exception ex)
            {
                _log.Error($"Ops! Alguma coisa deu errado no processamento da regra de publico: ({message.Id}).", ex);
                // A bare throw keeps the original stack trace, and the exception is not swallowed
                // after logging.
                throw;
            }
        }

        /// <summary>
        /// Three branches are joined by UNION. Each acts only on a rule whose Situacao is
        /// 'Confirmada', and each skips user/audience pairs already in UsuarioPublicoAlvo through
        /// the LEFT JOIN with the upa.Id IS NULL test, so re-running the same rule inserts nothing
        /// twice. The first branch requires the user's company to equal the rule's, and treats each
        /// other criterion as a wildcard when NULL. For example, a rule with company 5 and cargo 12
        /// and no department row matches a user at company 5 with cargo 12 in any department.
        /// </summary>
        int ApplyRule(int ruleId)
        {
            // The LEFT JOINs in rt yield one row per combination of the rule's criteria rows. If a
            // rule lists two cargos, a user matching either cargo is selected, so several values
            // of one criterion act as OR.
            var query = @"INSERT INTO UsuarioPublicoAlvo(IdUsuario, IdPublicoAlvo, DataInicial)
                            SELECT DISTINCT pt.IdPessoa, rp.IdPublicoAlvo, GETDATE() AS DataInicial
                                FROM RegraPublicoAlvo r
                                JOIN ( SELECT r.Id, re.IdEmpresa, rc.IdCargo, rd.IdDepartamento, ru.IdEmpresaUnidade AS IdUnidade, rn.IdEmpresaCargoNivel AS IdNivel
		                                FROM RegraPublicoAlvo r
		                                LEFT JOIN RegraPublicoAlvoEmpresa re
			                                ON r.Id = re.IdRegra
		                                LEFT JOIN RegraPublicoAlvoCargo rc
			                                ON r.Id = rc.IdRegra
		                                LEFT JOIN RegraPublicoAlvoDepartamento rd
			                                ON r.Id = rd.IdRegra
		                                LEFT JOIN RegraPublicoAlvoUnidade ru
			                                ON r.Id = ru.IdRegra
		                                LEFT JOIN RegraPublicoAlvoCargoNivel rn
			                                ON r.Id = rn.IdRegra) rt
	                            ON r.Id = rt.Id
                                JOIN (SELECT u.IdPessoa, 
                                            u.Perfil,
			                                u.IdEmpresaUnidade, 
			                                e.Id AS IdEmpresa, 
			                                d.Id AS IdDepartamento, 
			                                c.Id AS IdCargo, 
			                                ecn.Id AS IdNivel
                                        FROM Usuario u
		                                JOIN Posicao p
		                                ON u.IdPosicao = p.Id
		                                JOIN Empresa e
		                                ON p.IdEmpresa = e.Id
		                                JOIN Departamento d
		                                ON p.IdDepartamento = d.Id
		                                JOIN Cargo c
		                                ON p.IdCargo = c.Id
		                                LEFT JOIN EmpresaCargoNivel ecn
		                                ON c.IdEmpresaCargoNivel = ecn.Id) pt
	                            ON (rt.IdEmpresa = pt.IdEmpresa
                                AND (rt.IdDepartamento IS NULL OR rt.IdDepartamento = pt.IdDepartamento)
                                AND (rt.IdCargo IS NULL OR rt.IdCargo = pt.IdCargo)
                                AND (rt.IdNivel IS NULL OR rt.IdNivel = pt.IdNivel)
                                AND (rt.IdUnidade IS NULL OR rt.IdUnidade = pt.IdEmpresaUnidade))
                                AND (r.Perfil IS NULL OR (r.Perfil IS NOT NULL AND r.Perfil = pt.Perfil))
                                JOIN RegraPublicoAlvoPublicos rp
                                ON rt.Id = rp.IdRegra
                                LEFT JOIN UsuarioPublicoAlvo upa
                                ON pt.IdPessoa = upa.IdUsuario
                                AND rp.IdPublicoAlvo = upa.IdPublicoAlvo
                            WHERE upa.Id IS NULL
		                      AND r.Id = @IdRegra
                              AND r.Situacao = 'Confirmada'

                            UNION

                            SELECT DISTINCT re.IdUsuario, rp.IdPublicoAlvo, GETDATE() AS DataInicial
                            FROM RegraPublicoAlvo r
                            JOIN RegraPublicoAlvoPublicos rp
                              ON r.Id = rp.IdRegra
                            JOIN RegraPublicoAlvoUsuarioExcecao re
                              ON r.Id = re.IdRegra
		                    LEFT JOIN UsuarioPublicoAlvo upa
                              ON re.IdUsuario = upa.IdUsuario
                             AND rp.IdPublicoAlvo = upa.IdPublicoAlvo
	                       WHERE r.Id = @IdRegra
	                         AND r.Situacao = 'Confirmada'
	                         AND upa.Id IS NULL

                            UNION

						   SELECT DISTINCT u.IdPessoa, rp.IdPublicoAlvo, GETDATE() AS DataInicial
						     FROM RegraPublicoAlvo r
							 JOIN Usuario u
							   ON r.Perfil = u.Perfil
							 JOIN RegraPublicoAlvoPublicos rp
                               ON r.Id = rp.IdRegra
                        LEFT JOIN UsuarioPublicoAlvo upa
                               ON u.IdPessoa = upa.IdUsuario
                              AND rp.IdPublicoAlvo = upa.IdPublicoAlvo
							WHERE r.Id = @IdRegra
                            AND r.Situacao = 'Confirmada'
                            AND upa.Id IS NULL
                            AND NOT EXISTS (SELECT 1 FROM RegraPublicoAlvoEmpresa WHERE IdRegra = @IdRegra)
                            AND NOT EXISTS (SELECT 1 FROM RegraPublicoAlvoDepartamento WHERE IdRegra = @IdRegra)
                            AND NOT EXISTS (SELECT 1 FROM RegraPublicoAlvoCargoNivel WHERE IdRegra = @IdRegra)
                            AND NOT EXISTS (SELECT 1 FROM RegraPublicoAlvoCargo WHERE IdRegra = @IdRegra)
                            AND NOT EXISTS (SELECT 1 FROM RegraPublicoAlvoUnidade WHERE IdRegra = @IdRegra)";

            // The rule id is passed as the @IdRegra parameter, which all three branches and the
            // NOT EXISTS checks reuse.
            return _dbContext.Execute(query, new { @IdRegra = ruleId }, true);
        }

        /// <summary>
        /// Neither procedure gets the rule id, so they are not limited to the rule just applied.
        /// </summary>
        void InserirUsuariosNaTrilha()
        {
            // DateTime.Now is the application's local clock, while the insert above stamps
            // DataInicial with the database server's GETDATE().
            _dbContext.Execute("EXEC PROC_InscreverUsuariosTrilha NULL, NULL, @InscritoEm", new { @InscritoEm = DateTime.Now }, true);

            // This procedure runs after the enrollment call returns and is given no parameters.
            _dbContext.Execute("EXEC PROC_ClonarTrilhaIndividual", new { }, true);
        }
    }
}
