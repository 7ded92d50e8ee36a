/*
 * Holds the SQL text the consumer sends to the database: mostly EXEC calls of stored procedures
 * whose @-named parameters the caller must supply, plus a few multi-statement batches. The batches
 * are composed once at type initialization from shared base strings. The enrollment-record batch
 * gets a user filter through its {0} placeholders via String.Format, and the UsuariosTrilha insert
 * gets an extra AND condition appended after its final WHERE. Several fields call the same
 * procedure and differ only in which positional argument is NULL, which selects a single-user,
 * user-list or per-item form.
 */
using System;

namespace br.ixvanor.produto.mensagens.consumidor
{
    public static class Queries
    {
        public static readonly String ExecutarProcedureUsuarioCursoStatusProg = "EXEC PROC_UsuarioCursoStatusProg @IdUsuario, @IdCurso, @IdTrilha";

        /// <summary>
        /// Takes no arguments, as do the other bare EXEC strings here, so it runs without a
        /// parameter object.
        /// </summary>
        public static readonly String ExecutarProcedureUsuarioHierarquiaLMS = "EXEC PROC_UsuarioHierarquiaLMS";

        public static readonly String ExecutarProcedureAtualizaHierarquiaPublicosAlvo = "EXEC PROC_AtualizaHierarquiaPublicosAlvo";

        public static readonly String ExecutarProcedureAtualizarTabelas_T = "EXEC PROC_AtualizarTabelasT";

        public static readonly String ExecutarProcedureAtualizarDadosDaPosicao = "EXEC PROC_DadosDaPosicao @IdUsuario, NULL";

        public static readonly String ExecutarProcedureAtualizarDadosDaPosicaoConsolidado = "EXEC PROC_DadosDaPosicao NULL, @IdsUsuario";

        public static readonly String ExecutarProcedureInativarCargos = "EXEC PROC_InativarCargo";

        public static readonly string ExecutarProcedureAlgoritmoSelecaoParaUsuario = "EXEC PROC_SelecionarPublicoAlvoDosUsuarios NULL, @IdUsuario, NULL, NULL, @SeguirVisibilidade";

        public static readonly string ExecutarProcedureAlgoritmoSelecaoParaUsuarios = "EXEC PROC_SelecionarPublicoAlvoDosUsuarios NULL, NULL, NULL, @IdsUsuario, @SeguirVisibilidade";

        public static readonly string ExecutarProcedureAlgoritmoSelecaoSelecionarPAhPorPublicosAlvos = "EXEC PROC_SelecionarPublicoAlvoDosUsuarios NULL, NULL, @IdsPublicoAlvo, NULL, @SeguirVisibilidade";

        public static readonly string ExecutarProcedureGerarUsuariosTrilhaInscricaoAutomatica = "EXEC PROC_GerarUsuariosTrilhaInscricaoAutomatica @IdUsuario";

        public static readonly string ExecutarProcedureGerarTodosUsuariosTrilhaInscricaoAutomatica = "EXEC PROC_GerarUsuariosTrilhaInscricaoAutomatica null";

        public static readonly string ExecutarProcedureAtualizarSeguirVisibilidade = "EXEC PROC_AtualizarSeguirVisibilidade @IdUsuario, NULL, @IdsUsuario";

        /// <summary>
        /// Yields at most one row with one column: the value of
        /// PermitirManterVisibilidadeNaImportacaoEIntegracao when
        /// PermitirManterVisibilidadeEmConteudosEmAndamento is 1, and 0 otherwise, including when
        /// that first flag is NULL. Example: 1 and 1 give 1, while 0 and 1 give 0. An empty
        /// ConfiguracoesProduto table yields no row at all.
        /// </summary>
        public static readonly string ObterFlagSePodeManterVisibilidadeEmImportacaoEmMassaEIntegracao =
            @"SELECT TOP 1
	                                                                                                          CASE
		                                                                                                          WHEN CP.PermitirManterVisibilidadeEmConteudosEmAndamento = 1 
			                                                                                                          THEN CP.PermitirManterVisibilidadeNaImportacaoEIntegracao
		                                                                                                          ELSE 0
	                                                                                                          END PermitirManterVisibilidadeNaImportacaoEIntegracao
                                                                                                          FROM ConfiguracoesProduto (NOLOCK) CP";

        public static readonly string ExecutarProcedureAtualizarDadosAlgoritmoSelecaoParaUsuario = "EXEC PROC_AtualizarDadosAlgoritmoSelecao @IdUsuario";

        public static readonly string ExecutarProcedureUsuarioHierarquiaPDI = "EXEC PROC_UsuarioHierarquiaPDI";

        /// <summary>
        /// Two statements over one candidate set. Each candidate is an audience of Tipo 4 with at
        /// least one open membership (DataFinal IS NULL) whose content is an active Curso
        /// (TipoDeConteudo 1 or 2) or active Trilha (TipoDeConteudo 14). Its key is operation 3,
        /// content type, content id and the audience id as text in Observacao. The UPDATE resets
        /// matching rows to 'Noturno', zero attempts, empty message and fresh dates; the INSERT
        /// adds keys that have no row yet. Example: audience 57 on active course 12 of type 1 gives
        /// key (3, 1, 12, '57').
        /// </summary>
        private static readonly String AtualizarRegistrosDeInscricaoAutomaticaDosConteudosDoUsuarioSemFiltros = @"
            /*Atualiza o registro ja existentes do conteúdo*/
            UPDATE RPEO
            SET Estado = 'Noturno', 
	            NumeroDeTentativas = 0, 
	            MensagemDeExecucao = '',
	            DataCriacao = GETDATE(),
	            DataUltimaAtualizacao = GETDATE()
            FROM RotinasParametrosDeExecucaoOperacao RPEO (NOLOCK)
            JOIN ( 
					SELECT distinct 3 TipoDeOperacao, /*INSCRICAO AUTOMATICA*/ PA.TipoDeConteudo, PA.ConteudoId IdDoConteudo, CAST(PA.Id AS varchar(10)) Observacao, 'Noturno' Estado,
						   (SELECT UrlBase + '/infra/operacoes/execute' FROM ConfiguracoesProduto (NOLOCK)) Url, 0 NumeroDeTentativas, 5 LimiteDeTentativas
					FROM PublicoAlvo PA (NOLOCK)
					 join curso cu on cu.Id = pa.ConteudoId and (pa.TipoDeConteudo =1 or  pa.TipoDeConteudo =2)   and cu.Status = 'Ativo'
					where PA.Tipo = 4 AND EXISTS (SELECT 1 FROM UsuarioPublicoAlvo UPA_Recente (NOLOCK) WHERE UPA_Recente.IdPublicoAlvo = PA.Id AND UPA_Recente.DataFinal IS NULL{0})

					union all

					SELECT distinct  3 TipoDeOperacao, /*INSCRICAO AUTOMATICA*/ PA.TipoDeConteudo, PA.ConteudoId IdDoConteudo, CAST(PA.Id AS varchar(10)) Observacao, 'Noturno' Estado,
						   (SELECT UrlBase + '/infra/operacoes/execute' FROM ConfiguracoesProduto (NOLOCK)) Url, 0 NumeroDeTentativas, 5 LimiteDeTentativas
					FROM PublicoAlvo PA (NOLOCK)
					 join Trilha ti on ti.Id = pa.ConteudoId and (pa.TipoDeConteudo =14)   and ti.Status = 'Ativo'
					where PA.Tipo = 4 AND EXISTS (SELECT 1 FROM UsuarioPublicoAlvo UPA_Recente (NOLOCK) WHERE UPA_Recente.IdPublicoAlvo = PA.Id AND UPA_Recente.DataFinal IS NULL{0})
            ) DadosInscricao ON RPEO.TipoDeOperacao = DadosInscricao.TipoDeOperacao AND 
				                RPEO.TipoDeConteudo = DadosInscricao.TipoDeConteudo AND 
				                RPEO.IdDoConteudo = DadosInscricao.IdDoConteudo AND 
				                RPEO.Observacao = DadosInscricao.Observacao


            /*Insere os registro de conteúdos que ainda não existe na tabela*/
            INSERT INTO RotinasParametrosDeExecucaoOperacao (TipoDeOperacao, TipoDeConteudo, IdDoConteudo, Observacao, Estado, Url, NumeroDeTentativas, LimiteDeTentativas, MensagemDeExecucao)
            SELECT DadosInscricao.TipoDeOperacao, DadosInscricao.TipoDeConteudo, DadosInscricao.IdDoConteudo, DadosInscricao.Observacao, 
	               DadosInscricao.Estado, DadosInscricao.Url, DadosInscricao.NumeroDeTentativas, DadosInscricao.LimiteDeTentativas, '' MensagemDeExecucao
            FROM ( 
	            SELECT distinct 3 TipoDeOperacao, /*INSCRICAO AUTOMATICA*/ PA.TipoDeConteudo, PA.ConteudoId IdDoConteudo, CAST(PA.Id AS varchar(10)) Observacao, 'Noturno' Estado,
						   (SELECT UrlBase + '/infra/operacoes/execute' FROM ConfiguracoesProduto (NOLOCK)) Url, 0 NumeroDeTentativas, 5 LimiteDeTentativas
					FROM PublicoAlvo PA (NOLOCK)
					 join curso cu on cu.Id = pa.ConteudoId and (pa.TipoDeConteudo =1 or  pa.TipoDeConteudo =2)   and cu.Status = 'Ativo'
					where PA.Tipo = 4 AND EXISTS (SELECT 1 FROM UsuarioPublicoAlvo UPA_Recente (NOLOCK) WHERE UPA_Recente.IdPublicoAlvo = PA.Id AND UPA_Recente.DataFinal IS NULL{0})

					union all

					SELECT distinct  3 TipoDeOperacao, /*INSCRICAO AUTOMATICA*/ PA.TipoDeConteudo, PA.ConteudoId IdDoConteudo, CAST(PA.Id AS varchar(10)) Observacao, 'Noturno' Estado,
						   (SELECT UrlBase + '/infra/operacoes/execute' FROM ConfiguracoesProduto (NOLOCK)) Url, 0 NumeroDeTentativas, 5 LimiteDeTentativas
					FROM PublicoAlvo PA (NOLOCK)
					 join Trilha ti on ti.Id = pa.ConteudoId and (pa.TipoDeConteudo =14)   and ti.Status = 'Ativo'
					where PA.Tipo = 4 AND EXISTS (SELECT 1 FROM UsuarioPublicoAlvo UPA_Recente (NOLOCK) WHERE UPA_Recente.IdPublicoAlvo = PA.Id AND UPA_Recente.DataFinal IS NULL{0})
            ) DadosInscricao
            LEFT JOIN RotinasParametrosDeExecucaoOperacao RPEO (NOLOCK) ON RPEO.TipoDeOperacao = DadosInscricao.TipoDeOperacao AND 
											               RPEO.TipoDeConteudo = DadosInscricao.TipoDeConteudo AND 
											               RPEO.IdDoConteudo = DadosInscricao.IdDoConteudo AND 
											               RPEO.Observacao = DadosInscricao.Observacao
            WHERE RPEO.Id IS NULL
        ";

        /// <summary>
        /// The user filter goes into each audience branch, on the users' current memberships
        /// (UPA_Recente), so only the contents of those users' audiences are reset and inserted.
        /// </summary>
        public static readonly String AtualizarRegistrosDeInscricaoAutomaticaDosConteudosDoUsuario = String.Format(AtualizarRegistrosDeInscricaoAutomaticaDosConteudosDoUsuarioSemFiltros, " AND UPA_Recente.IdUsuario = @IdUsuario");

        public static readonly String AtualizarRegistrosDeInscricaoAutomaticaDosConteudosDosUsuariosEmMassa = String.Format(AtualizarRegistrosDeInscricaoAutomaticaDosConteudosDoUsuarioSemFiltros, " AND (@IdsUsuario IS NULL OR @IdsUsuario = '' OR UPA_Recente.IdUsuario IN (SELECT Item FROM Split(@IdsUsuario, ',')))");

        /// <summary>
        /// Gives each user without a PapelUsuario row one such row, skipping status 'Demitido'; a
        /// NULL Status is skipped as well, since NULL &lt;&gt; 'Demitido' is not true. Running it
        /// again inserts nothing for users already covered.
        /// </summary>
        public static readonly string SqlCriarPapel = @"
            INSERT INTO PapelUsuario (IdUsuario)
            SELECT IdPessoa FROM Usuario U (NOLOCK)
            LEFT JOIN PapelUsuario PU (NOLOCK) ON (PU.IdUsuario = U.IdPessoa)
            WHERE PU.IdUsuario IS NULL AND U.Status <> 'Demitido'
            ";

        /// <summary>
        /// Adds an Aluno row for each PapelUsuario whose user has none; users reach this only
        /// through PapelUsuario, so new users are included only after SqlCriarPapel has run.
        /// </summary>
        public static readonly string SqlCriarAluno = @"
            INSERT INTO Aluno (IdPapel,IdUsuario)
            SELECT PU.Id,PU.IdUsuario FROM PapelUsuario PU (NOLOCK)
            LEFT JOIN Aluno AU (NOLOCK) ON PU.IdUsuario = AU.IdUsuario
            WHERE AU.IdPapel IS NULL
            ";

        public static readonly string ExecutarProcedureUsuarioHierarquiaAO = "EXEC PROC_UsuarioHierarquiaAO";

        public static readonly string ExecutarProcedureUsuarioHierarquiaAP = "EXEC PROC_UsuarioHierarquiaAP";

        public static readonly string ExecutarProcedureTCursoTraducao = "EXEC PROC_T_CursoTraducao @IdCurso";

        public static readonly string ExecutarProcedureTConfiguracoesTrilhaMandatoriaTraducao = "EXEC PROC_T_ConfiguracoesTrilhaMandatoria @IdConfiguracao";

        /// <summary>
        /// The translation procedures from here down each take the single id of the item they are
        /// named after.
        /// </summary>
        public static readonly string ExecutarProcedureTTrilhaTraducao = "EXEC PROC_T_TrilhaTraducao @IdTrilha";
        public static readonly string ExecutarProcedureTSubtrilhaTraducao = "EXEC PROC_T_SubTrilhaTraducao @IdSubtrilha";
        public static readonly string ExecutarProcedureTTurmaOnlineTraducao = "EXEC PROC_T_TurmaOnlineTraducao @IdTurmaOnline";
        public static readonly string ExecutarProcedureTTurmaPresencialTraducao = "EXEC PROC_T_TurmaPresencialTraducao @IdTurmaPresencial";
        public static readonly string ExecutarProcedureTAulaPresencialTraducao = "EXEC PROC_T_AulaPresencialTraducao  @IdAulaPresencial";
        public static readonly string ExecutarProcedureTConteudoBaseTraducao = "EXEC PROC_T_ConteudoBaseTraducao @IdConteudoBase";
        public static readonly string ExecutarProcedureTAvaliacaoPesquisaTraducao = "EXEC PROC_T_AvaliacaoPesquisaTraducao @IdAvaliacaoPesquisa";
        public static readonly string ExecutarProcedureTOrgaoResponsavelTraducao = "EXEC PROC_T_OrgaoResponsavelTraducao @IdOrgaoResponsavel";

        //Trilhas de Carreira

        public static readonly string ExecutarProcedureAtualizarStatusUsuarioAP = "EXEC PROC_AtualizarStatusUsuarioAP @IdUsuario";

        public static readonly string ExecutarProcedureAlterarUsuariosTrilha = "EXEC PROC_AlterarUsuariosTrilha @IdTrilha, @InscritoEm";

        public static readonly string ExecutarProcedureInscreverUsuariosTrilha = "EXEC PROC_InscreverUsuariosTrilha @IdTrilha, @IdUsuario, @InscritoEm";

        public static readonly string ExecutarProcedureAtualizarUsuariosTrilha = "EXEC PROC_AtualizarUsuariosTrilha @IdTrilha, @IdUsuario";

        public static readonly string ExecutarProcedureAtualizarUsuariosTrilhaOriginal = "EXEC PROC_AtualizarUsuariosTrilhaOriginal NULL, NULL, NULL";

        /// <summary>
        /// Unlike the @-parameter strings, the second argument here is a {0} placeholder that the
        /// caller fills with String.Format before execution; the field above is the same call with
        /// NULL in that slot.
        /// </summary>
        public static readonly string ExecutarProcedureAtualizarUsuariosTrilhaOriginalComId = "EXEC PROC_AtualizarUsuariosTrilhaOriginal NULL, {0}, NULL";

        public static readonly string ExecutarProcedureClonarTrilhaIndividual = "EXEC PROC_ClonarTrilhaIndividual @IdTrilha, @IdUsuario";

        //Relatorios
        public static readonly string ExecutarProcedureRelCursoOnlineUsuarioPend = "EXEC PROC_RelCursoOnlineUsuarioPend @IdUsuario, @IdCursoOnline";

        public static readonly string ExecutarProcedureRelCurOnUsuNaoInscrPend = "EXEC PROC_RelCurOnUsuNaoInscrPend @IdUsuario, @IdCursoOnline";

        public static readonly string ExecutarProcedureAtualizaCalendarioUsuario = "EXEC PROC_AtualizaCalendarioUsuario @IdUsuario, @IdCurso";

        public static readonly string ExecutarProcedureAtualizarIntegracaoW3AcervoPDI = "EXEC PROC_AtualizarIntegracaoW3AcervoPDI @IdDoCurso, @IdDoConteudo";

        public static readonly string ExecutarProcedureAtualizarIntegracaoW3ListaDeCursos = "EXEC PROC_AtualizarIntegracaoW3ListaDeCursos";

        public static readonly string ExecutarProcedureExcluirSubTrilha = "EXEC PROC_Excluir_SubTrilha @IdSubTrilha";

        public static readonly string ExecutarProcedureCalcularProgressoUsuarios = "EXEC PROC_Calcular_Progresso_Usuario @IdSubTrilha";

        // Evento de integração

        public static readonly string ExecutarProcedureInscreverUsuariosTrilhaCarreiraPublicoAlvo = "EXEC PROC_InscreverUsuariosTrilhaCarreiraPublicoAlvo";

        public static readonly string ExecutarProcedureInscreverTrilhaCarreira = "EXEC PROC_InscreverTrilhaCarreira";

        public static readonly string ExecutarProcedureAtualizarUsuarioEmRelCursoOnlineUsuarios = "EXEC PROC_AtualizarUsuarioEmRelCursoOnlineUsuarios @IdCurso, @IdUsuario, @ExecProc";

        public static readonly string ExecutarProcedureAtualizarHistoricoUsuariosTrilhaPorUsuario = "EXEC PROC_AtualizarHistoricoUsuariosTrilhaPorUsuario @IdUsuario";

        //Vinculo de Curso e trilha

        public static readonly string ExecutarProcedureAtualizarIdsCursosVisiveis = "EXEC PROC_AtualizarIdsCursosVisiveis @IdUsuario, NULL";

        /// <summary>
        /// Per-item form: NULL user with a course id, where the field above passes a user id and
        /// NULL; the trail and base-content pairs below follow the same pattern.
        /// </summary>
        public static readonly string ExecutarProcedureAtualizarIdsCursosVisiveisPorCurso = "EXEC PROC_AtualizarIdsCursosVisiveis NULL, @IdCurso";

        public static readonly string ExecutarProcedureAtualizarIdsTrilhasVisiveis = "EXEC PROC_AtualizarIdsTrilhasVisiveis @IdUsuario, NULL";

        public static readonly string ExecutarProcedureAtualizarIdsTrilhasVisiveisPorTrilha = "EXEC PROC_AtualizarIdsTrilhasVisiveis NULL, @IdTrilha";

        public static readonly string ExecutarProcedureAtualizarIdsConteudosBaseVisiveis = "EXEC PROC_AtualizarIdsConteudosBaseVisiveis @IdUsuario, NULL";

        public static readonly string ExecutarProcedureAtualizarIdsConteudosBaseVisiveisPorConteudo = "EXEC PROC_AtualizarIdsConteudosBaseVisiveis NULL, @IdConteudo";

        public static readonly string ExecutarProcedureAtualizarHistoricoUsuariosTrilhaPorTrilha = "EXEC PROC_AtualizarHistoricoUsuariosTrilhaPorTrilha @IdTrilha";

        public static readonly string ExecutarProcedureAtualizarConteudosUsuarioW3AcervoPDI = "EXEC PROC_AtualizarConteudosUsuarioW3AcervoPDI @IdUsuario";

        public static readonly string ExecutarProcedureAjustaCargaHorariaNoCurso = "EXEC PROC_AjustaCargaHorariaNoCurso @Idcurso";

        /// <summary>
        /// Inserts one UsuariosTrilha row for each user and active trail not yet linked. A trail
        /// qualifies through an audience listed for it, either via TrilhaEmpresaIndicadoPara for
        /// 'Carreira' trails or via InscricaoAutomaticaConteudo of type 'Trilhas'. A user qualifies
        /// by an open membership in any audience whose Hierarquia starts with that audience's
        /// Hierarquia, so a hierarchy 'AB' also reaches members of 'ABC'. DISTINCT collapses a user
        /// matched through several audiences into one row. The LEFT JOIN with UT.Id IS NULL skips
        /// existing links, and the text ends inside that WHERE so the fields below can append AND
        /// conditions.
        /// </summary>
        public static readonly String SqlInserirUsuariosTrilhaGeral = @"
            INSERT INTO UsuariosTrilha(Ativo, InscritoEm, IdUsuario, IdTrilha, Status, Progresso, VinculadoAutomaticamente, EhHistorico)
            SELECT 
	            DISTINCT 
	            1 Ativo
                ,@InscritoEm
                ,UPA.IdUsuario
                ,TrilhaInscricaoAutomatica.IdTrilha    
                ,'AIniciar' AS Status
                ,0 AS Progresso
                ,1 AS VinculadoAutomaticamente
                ,0 AS EhHistorico
            FROM (
	            /*Pega os publicos alvos que estao marcados como obrigatorios para os usuarios (Trilha de Carreira)*/
	            SELECT DISTINCT
		            T.Id IdTrilha
		            ,T.Visibilidade
		            ,PA.Hierarquia HierarquiaPublicoAlvo
	            FROM Trilha T (NOLOCK) 
	            JOIN TrilhaEmpresa TE (NOLOCK)  ON T.Id = TE.IdTrilha
	            JOIN TrilhaEmpresaIndicadoPara TEIP (NOLOCK)  ON TE.Id = TEIP.IdTrilhaEmpresa
	            JOIN PublicoAlvo PA (NOLOCK)   ON TEIP.IdPublicoAlvo = PA.Id
	            WHERE T.Tipo = 'Carreira' AND T.Status = 'Ativo'

	            UNION

	            /*Pega as trilhas que estao marcadas como inscricao automatica*/
	            SELECT DISTINCT
		            T.Id IdTrilha
		            ,T.Visibilidade
		            ,PA.Hierarquia HierarquiaPublicoAlvo
	            FROM InscricaoAutomaticaConteudo IAC (NOLOCK) 
	            JOIN Trilha T (NOLOCK)  ON IAC.IdConteudo = T.Id AND IAC.TipoConteudo = 'Trilhas'
	            JOIN PublicoAlvo PA (NOLOCK)  ON IAC.IdPublicoAlvo = PA.Id
                WHERE T.Status = 'Ativo'
            ) TrilhaInscricaoAutomatica
            JOIN (
	            /*Pega a hierarquia dos publicos alvos e os usuarios que participam do publico alvo*/
	            SELECT DISTINCT PA.Hierarquia, UPA.IdUsuario
	            FROM PublicoAlvo PA (NOLOCK) 
	            JOIN UsuarioPublicoAlvo UPA (NOLOCK)  ON PA.Id = UPA.IdPublicoAlvo AND UPA.DataFinal IS NULL
            ) UPA ON UPA.Hierarquia LIKE (TrilhaInscricaoAutomatica.HierarquiaPublicoAlvo + '%')
            LEFT JOIN UsuariosTrilha UT (NOLOCK)  ON UT.IdTrilha = TrilhaInscricaoAutomatica.IdTrilha AND UT.IdUsuario = UPA.IdUsuario
            /*Nao filtrar por visibilidade, pois o publico alvo de INSCRICAO AUTOMATICA nao depende de visibilidade*/
            WHERE UT.Id IS NULL 

        ";

        /// <summary>
        /// Limits the insert to one trail. The base field must be declared above, because a null
        /// field would interpolate as empty text.
        /// </summary>
        public static readonly String SqlCriarUsuariosTrilhaPorIdTrilha = $"{SqlInserirUsuariosTrilhaGeral} AND TrilhaInscricaoAutomatica.IdTrilha = @IdTrilha";

        public static readonly String SqlInserirMultiplosUsuariosTrilha = $"{SqlInserirUsuariosTrilhaGeral} AND (@IdsUsuario IS NULL OR @IdsUsuario = '' OR UPA.IdUsuario IN (SELECT Item FROM Split(@IdsUsuario, ',')));";

        public static readonly String SqlInserirIndividualUsuariosTrilha = $"{SqlInserirUsuariosTrilhaGeral} AND UPA.IdUsuario = @IdUsuario;";


        /// <summary>
        /// Returns the stored Valor text for key 'PossuiIntegracaoW3' without conversion, or no row
        /// when the key is absent.
        /// </summary>
        public static readonly string ObterFlagSePossuiIntegracaoW3 = @"SELECT TOP 1 Valor
                                                                        FROM Configuracao (NOLOCK)
                                                                        WHERE Chave = 'PossuiIntegracaoW3'";
    }
}
