/*
 * Turns each calendar-related event into one T-SQL batch string that refreshes
 * CalendarioIndividualConsolidado, CalendarioGeralConsolidado or both. Most overloads follow the
 * same path. First comes the support script, which declares the table variables and fills the
 * helper tables. Next, blocks stage rows into @temp or @tempGeral, deletes remove the rows scoped
 * to the event's course, trail, content, evaluation or user ids, and a copy moves the staged rows
 * into the real table. The approval-request and per-user evaluation overloads skip staging: they
 * delete and insert on CalendarioIndividualConsolidado directly. Ids reach the SQL as comma-joined
 * IN lists appended to the where clauses.
 */
using System.Linq;
using System.Text;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.core.eventos.Produtos.Survey;
using br.ixvanor.produto.core.eventos.Produtos.CMS;
using br.ixvanor.produto.core.eventos.Produtos.Core;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers.Calendario
{
    /// <summary>
    /// Has no fields. Each method builds its own StringBuilder and returns text, so calls share
    /// nothing and no database work happens here. The effect comes only when the returned batch is
    /// executed as a whole.
    /// </summary>
    public class ScriptParaAtualizacaoDoCalendarioDosUsuarios
    {
        //*Eventos da trilha

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(AdicionarUsuariosNaTrilhaEvento message)
        {
            // Only this trail is restaged, and only for the users named in the event. The trail id
            // goes into every trail filter and into the trail delete.
            var idsDaTrilha = message.IdTrilha.ToString();
            // The users become an IN list such as "12, 34". An empty list joins to an empty
            // string, which the staging and trail-delete builders treat as no user filter, so then
            // every user of the trail is rebuilt.
            var idsDosUsuarios = string.Join(", ", message.Usuarios);
            var stringDeScript = new StringBuilder();

            // No course ids are passed, so the support tables cover every course, narrowed to
            // these users. This block declares @temp and the other table variables, so it has to
            // be first in the batch.
            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(null, idsDosUsuarios));
            stringDeScript.AppendLine();

            // Online courses placed in this trail: restricted classes, open classes and their
            // certificate evaluations, staged into @temp for these users. The course filter is
            // null, so every course of the trail counts.
            stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(idsDaTrilha, null, idsDosUsuarios));
            stringDeScript.AppendLine();

            // In-person agenda dates of the trail's courses and their evaluations. The agenda rows
            // carry the trail id in Identificador3; the evaluation rows carry it in
            // Identificador4.
            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(idsDaTrilha, null, idsDosUsuarios));
            stringDeScript.AppendLine();

            // CMS items of the trail. The second argument is the user list, because this builder
            // takes trails, users and then content ids.
            stringDeScript.AppendLine(MontarScriptDosConteudosDaTrilha(idsDaTrilha, idsDosUsuarios));
            stringDeScript.AppendLine();

            // Trail evaluations in three groups: those placed as trail items, the final trail ones
            // and the final subtrail ones.
            stringDeScript.AppendLine(MontarScriptDasAvaliacoesDaTrilha(idsDaTrilha, idsDosUsuarios));
            stringDeScript.AppendLine();

            // Removes the trail's current rows for these users. Staging wrote only to @temp, so it
            // can run before this delete. The copy below must run after it, or the fresh rows
            // would be deleted too.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDaTrilha(idsDaTrilha, idsDosUsuarios));
            stringDeScript.AppendLine();

            // Copies every staged @temp row into CalendarioIndividualConsolidado.
            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();

        }

        /// <summary>
        /// A change of roles or functions refreshes the whole trail. No user ids are passed
        /// anywhere, so every participant of the trail is restaged and has their trail rows
        /// replaced.
        /// </summary>
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(AlterarCargosFuncoesEvento message)
        {
            var idsDaTrilha = message.IdTrilha.ToString();
            var stringDeScript = new StringBuilder();

            // Support tables with no filter at all: every course and every user.
            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosConteudosDaTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasAvaliacoesDaTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            // The trail delete has no user filter, so it removes the trail rows of all users,
            // which matches the unfiltered staging above.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDaTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();

        }


        //*Eventos do cursoPresencial

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(AusenciaRegistradaParaUsuarioNoCurso message)
        {
            // One user's standing in one in-person course is recomputed. Only in-person sections
            // are emitted, and the general calendar is left as is.
            var idsDoCursoPresencial = message.IdCurso.ToString();
            var idDoUsuario = message.IdUsuario.ToString();
            var stringDeScript = new StringBuilder();

            // The course id goes to the support script as its course filter, so
            // @usuarioStatusCursoPresencial is computed for this course and this user only.
            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            // Catalog agenda rows and their evaluations. The evaluation Status depends on this
            // user's class enrolments, read from MatriculaAulaPresencial and
            // @usuarioStatusCursoPresencial.
            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            // Trail rows for the same course in every trail of this user. The trail argument is
            // null, and the course and user ids narrow the blocks.
            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            // The course delete drops this user's course rows across catalog and trails, and the
            // evaluation rows tied to this course's CursoAvaliacaoPesquisa entries.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();

        }


        //*Evento status de usuario no curso

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(CursoConcluido message)
        {
            var idDoCurso = message.IdCurso.ToString();
            // TipoCurso picks the sections below: 1 emits the in-person blocks and 2 the online
            // ones.
            var tipoDoCurso = message.TipoCurso;
            var idDoUsuario = message.IdUsuario.ToString();
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idDoCurso, idDoUsuario));
            stringDeScript.AppendLine();

            switch (tipoDoCurso)
            {
                case 1:
                    {
                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idDoCurso, idDoUsuario));
                        stringDeScript.AppendLine();
                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idDoCurso, idDoUsuario));
                        break;
                    }
                case 2:
                    {
                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDoCatalogo(idDoCurso, idDoUsuario));
                        stringDeScript.AppendLine();
                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(null, idDoCurso, idDoUsuario));
                        break;
                    }
                default:
                    // Any other course type returns an empty string and discards the support
                    // script already built, so the caller gets no SQL for this event.
                    return string.Empty;
            }
            stringDeScript.AppendLine();

            // One delete by course and user covers either branch, because the course delete lists
            // the catalog and trail types of both kinds.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idDoCurso, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        //*Evento DispensaRegistradaParaOUsuarioNoCurso

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(DispensaRegistradaParaOUsuarioNoCurso message)
        {
            // A dispensation takes the same path as an absence: in-person blocks for one course
            // and one user, then the course delete and the copy.
            var idsDoCursoPresencial = message.IdCurso.ToString();
            var idDoUsuario = message.IdUsuario.ToString();
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();

        }


        //*Eventos da pesquisa

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(AvaliacaoConcluida message)
        {
            // The evaluation id, context id and context type arrive as ints. Together with the
            // user, they pin the rows that the evaluation delete removes.
            var idDaAvaliacao = message.IdAvaliacaoPesquisa;
            var idDoContexto = message.IdContexto;
            var tipoDoContexto = message.TipoContexto;
            var idDoUsuario = message.IdUsuario.ToString();
            var stringDeScript = new StringBuilder();
            // Needed here to declare @temp and @base_date, which the leader efficacy block writes
            // to and reads.
            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(null, idDoUsuario));
            stringDeScript.AppendLine();

            // Stages pending efficacy evaluations for this user's immediate leaders, and for this
            // user acting as a leader. When HabilitarAvalGestorAposRespUsuario is 1, the led
            // user's final answer is what lets a leader's row in.
            stringDeScript.AppendLine(MontarScriptDasAvaliacoesDeEficaciaDosLideres(idDoUsuario));
            stringDeScript.AppendLine();

            // Removes this user's rows for the answered evaluation in that context. Nothing stages
            // them again here, so the finished evaluation leaves the calendar. An unknown context
            // type yields an empty string and deletes nothing.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDaAvaliacao(idDaAvaliacao, idDoContexto, tipoDoContexto, idDoUsuario));
            stringDeScript.AppendLine();

            // Leader efficacy rows are removed with the same leader scope used for staging, and
            // the copy then restores the fresh set.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDasAvaliacoesDeEficaciaDosLideres(idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();


        }

        /// <summary>
        /// Adding an evaluation to a course restages that course for every user. It also restages
        /// every pending leader efficacy row across all leaders.
        /// </summary>
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(AvaliacaoPesquisaAdicionadoNoCurso message)
        {
            var idDoCurso = message.IdCurso.ToString();
            var tipoDoCurso = message.TipoCurso;
            var stringDeScript = new StringBuilder();

            // Course-filtered support script with no user filter.
            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idDoCurso));
            stringDeScript.AppendLine();

            switch (tipoDoCurso)
            {
                case 1:
                    {

                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idDoCurso));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idDoCurso));
                        break;
                    }
                case 2:
                    {

                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDoCatalogo(idDoCurso));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(null, idDoCurso));
                        break;
                    }
                default:
                    // An unknown course type produces no script at all.
                    return string.Empty;

            }
            stringDeScript.AppendLine();

            // Called without leaders, so every pending efficacy evaluation is staged. The matching
            // delete further down is unfiltered as well.
            stringDeScript.AppendLine(MontarScriptDasAvaliacoesDeEficaciaDosLideres());
            stringDeScript.AppendLine();

            // The course delete has no user list, so it clears this course's rows for everyone
            // before the copy.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idDoCurso));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDasAvaliacoesDeEficaciaDosLideres());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Removing an evaluation rebuilds only the leader efficacy rows, for all leaders. It emits
        /// no course sections and no course delete.
        /// </summary>
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(AvaliacaoPesquisaRemovidoDoCurso message)
        {
            var idDoCurso = message.IdCurso.ToString();
            var stringDeScript = new StringBuilder();

            // The course id only narrows the support tables. The leader efficacy block does not
            // read those tables; it reads @base_date.
            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idDoCurso));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasAvaliacoesDeEficaciaDosLideres());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDasAvaliacoesDeEficaciaDosLideres());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }

        /// <summary>
        /// The evaluation staging keeps only rows with EhRequisitoParaCertificado = 1. A change to
        /// that requirement therefore restages the course for every user.
        /// </summary>
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(AlteradoRequisitoParaCertificadoNoCurso message)
        {
            var idDoCurso = message.IdCurso.ToString();
            var tipoDoCurso = message.TipoCurso;
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idDoCurso));
            stringDeScript.AppendLine();

            switch (tipoDoCurso)
            {
                case 1:
                    {

                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idDoCurso));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idDoCurso));
                        break;
                    }
                case 2:
                    {

                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDoCatalogo(idDoCurso));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(null, idDoCurso));
                        break;
                    }
                default:
                    // Unknown type: an empty string, with no SQL.
                    return string.Empty;

            }
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idDoCurso));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        //*Eventos do conteúdo

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(ConteudosDasTrilhasAlterados message)
        {
            // Several trails join into one IN list, e.g. [3, 8] gives "3, 8". Each trail builder
            // and the trail delete then cover both trails in one pass.
            var idsDasTrilhas = string.Join(", ", message.IdsDasTrilhas);
            var stringDeScript = new StringBuilder();

            // Unfiltered support tables; the users of these trails are not listed in the event.
            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(idsDasTrilhas));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(idsDasTrilhas));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosConteudosDaTrilha(idsDasTrilhas));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasAvaliacoesDaTrilha(idsDasTrilhas));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDaTrilha(idsDasTrilhas));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        //*Evento do curso criado

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(CursoCriado message)
        {
            // A created course touches only the general calendar. No individual section or
            // individual delete is emitted.
            var idDoCurso = message.IdCurso.ToString();
            var tipoDoCurso = message.TipoCurso;
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idDoCurso));
            stringDeScript.AppendLine();

            switch (tipoDoCurso)
            {
                case 1:
                    {

                        // In-person course: one general row per future agenda date for each active
                        // user allowed to see the course.
                        stringDeScript.AppendLine(MontarScriptCursosPresenciaisDoCatalogoDoCalendarioGeral(idDoCurso));
                        break;
                    }
                case 2:
                    {

                        // Online course: restricted classes are staged first, then open classes
                        // for the pairs not yet added.
                        stringDeScript.AppendLine(MontarScriptCursosOnlineDoCatalogoDoCalendarioGeral(idDoCurso));
                        break;
                    }
                default:
                    // Unknown type ends the method with an empty string.
                    return string.Empty;
            }
            stringDeScript.AppendLine();

            // Clears this course's general rows for every user. The grouped copy then writes the
            // fresh set.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(idDoCurso));
            stringDeScript.AppendLine();

            // Copies @tempGeral and merges rows that differ only in UsuarioEhDoPublicoAlvo.
            stringDeScript.AppendLine(MontarScriptDeInsertDoCalendarioGeral());

            return stringDeScript.ToString();
        }


        //*Evento do curso alterado

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(CursoAlterado message)
        {
            // An edited course refreshes both calendars. Each branch stages general rows, then
            // individual catalog rows, then individual trail rows, all for every user.
            var idDoCurso = message.IdCurso.ToString();
            var tipoDoCurso = message.TipoCurso;
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idDoCurso));
            stringDeScript.AppendLine();

            switch (tipoDoCurso)
            {
                case 1:
                    {

                        stringDeScript.AppendLine(MontarScriptCursosPresenciaisDoCatalogoDoCalendarioGeral(idDoCurso));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idDoCurso));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idDoCurso));
                        break;
                    }
                case 2:
                    {

                        stringDeScript.AppendLine(MontarScriptCursosOnlineDoCatalogoDoCalendarioGeral(idDoCurso));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDoCatalogo(idDoCurso));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(null, idDoCurso));
                        break;
                    }
                default:
                    return string.Empty;
            }
            stringDeScript.AppendLine();

            // Order per table: general delete, general copy, then individual delete and individual
            // copy. Each delete has to come before the copy that reloads the same table.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(idDoCurso));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsertDoCalendarioGeral());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idDoCurso));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        //*Evento do curso EmAndamento

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(CursoEmAndamento message)
        {
            // Distinct course ids and distinct user ids are joined separately, so the filters
            // cover every combination. Pairs (1, 10) and (2, 20) give courses "1, 2" and users
            // "10, 20", which also restages course 1 for user 20.
            var idsDosCursos = string.Join(", ", message.CursosUsuariosAndamento.Select(x => x.IdCurso).Distinct());
            var idsDosUsuarios = string.Join(", ", message.CursosUsuariosAndamento.Select(x => x.IdUsuario).Distinct());
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idsDosCursos, idsDosUsuarios));
            stringDeScript.AppendLine();

            // No course type arrives, so both in-person and online sections run. Each block's
            // joins, on agenda tables or on TurmaOnline and CursoOnlineAluno, keep only courses of
            // its own kind.
            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idsDosCursos, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idsDosCursos, idsDosUsuarios));

            stringDeScript.AppendLine(MontarScriptDosCursosOnlineDoCatalogo(idsDosCursos, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(null, idsDosCursos, idsDosUsuarios));
            stringDeScript.AppendLine();

            // The course delete lists types of both kinds, so one call covers whichever blocks
            // matched.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idsDosCursos, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        //*Evento da InscricaoDeUsuariosEmCursoPresencialAlterada   
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(InscricaoDeUsuariosEmCursoPresencialAlterada message)
        {
            // A change in in-person enrolments updates both calendars, because the general
            // calendar also carries UsuarioInscrito.
            var idsDoCursoPresencial = message.IdCursoPresencial.ToString();
            var idsDosUsuarios = string.Join(", ", message.IdsDosUsuarios);
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            // General in-person rows for this course and these users. UsuarioInscrito is 1 only
            // for an approved AlunoAgenda.
            stringDeScript.AppendLine(MontarScriptCursosPresenciaisDoCatalogoDoCalendarioGeral(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            // General delete by course and users, then the general copy, then the individual
            // delete and copy.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsertDoCalendarioGeral());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();

        }


        //*Eventos da PresencaRegistradaParaUsuarioNoCurso
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(PresencaRegistradaParaUsuarioNoCurso message)
        {
            // Attendance takes the same path as an absence: in-person catalog and trail blocks for
            // one course and one user.
            var idsDoCursoPresencial = message.IdCurso.ToString();
            var idDoUsuario = message.IdUsuario.ToString();
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Refreshes both calendars for one user. idsDoCursoPresencial holds the course id of
        /// either course type here.
        /// </summary>
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(StatusDoUsuarioNoCursoAlterado message)
        {
            var idsDoCursoPresencial = message.IdCurso.ToString();
            var tipoDoCurso = message.TipoCurso;
            var idDoUsuario = message.IdUsuario.ToString();
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            switch (tipoDoCurso)
            {
                case 1:
                    {
                        stringDeScript.AppendLine(MontarScriptCursosPresenciaisDoCatalogoDoCalendarioGeral(idsDoCursoPresencial, idDoUsuario));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idsDoCursoPresencial, idDoUsuario));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idsDoCursoPresencial, idDoUsuario));
                        break;
                    }
                case 2:
                    {
                        stringDeScript.AppendLine(MontarScriptCursosOnlineDoCatalogoDoCalendarioGeral(idsDoCursoPresencial, idDoUsuario));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDoCatalogo(idsDoCursoPresencial, idDoUsuario));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(null, idsDoCursoPresencial, idDoUsuario));
                        break;
                    }
                default:
                    // Types other than 1 and 2 return an empty string.
                    return string.Empty;
            }
            stringDeScript.AppendLine();

            // The general delete and copy come first, then the individual ones. Each delete-copy
            // pair works on its own table.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsertDoCalendarioGeral());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idsDoCursoPresencial, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        //*Eventos das trilhas

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(SubtrilhasDaTrilhaAlteradas message)
        {
            // A change of subtrails alters which items the trail holds, so the trail is restaged
            // for all of its users.
            var idsDaTrilha = message.IdTrilha.ToString();
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosConteudosDaTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasAvaliacoesDaTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDaTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }

        /// <summary>
        /// The same full trail rebuild as for a subtrail change, with no user filter.
        /// </summary>
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(TrilhaAlterada message)
        {
            var idsDaTrilha = message.IdTrilha.ToString();
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosConteudosDaTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasAvaliacoesDaTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDaTrilha(idsDaTrilha));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        //*Eventos do curso presencial das turmas

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(TurmaCadastradaOuAlterada message)
        {
            // A new or edited class restages its course in both calendars for every user. The
            // course type chooses the in-person or the online blocks.
            var idDoCurso = message.IdCurso.ToString();
            var tipoDoCurso = message.TipoCurso;
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idDoCurso));
            stringDeScript.AppendLine();

            switch (tipoDoCurso)
            {
                case 1:
                    {

                        stringDeScript.AppendLine(MontarScriptCursosPresenciaisDoCatalogoDoCalendarioGeral(idDoCurso));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idDoCurso));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idDoCurso));
                        break;
                    }
                case 2:
                    {

                        stringDeScript.AppendLine(MontarScriptCursosOnlineDoCatalogoDoCalendarioGeral(idDoCurso));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDoCatalogo(idDoCurso));
                        stringDeScript.AppendLine();

                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(null, idDoCurso));
                        break;
                    }
                default:
                    // Unknown type: empty string, no SQL.
                    return string.Empty;
            }

            stringDeScript.AppendLine();
            // The course's general rows are removed for all users, then the general copy runs,
            // then the individual delete and copy.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(idDoCurso));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsertDoCalendarioGeral());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idDoCurso));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        //*Eventos do curso presencial da turmaPresencial

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(TurmaPresencialAtivada message)
        {
            // Only IdCursoPresencial is read, so there is no type switch. In-person blocks run for
            // both calendars and all users.
            var idDoCurso = message.IdCursoPresencial.ToString();
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idDoCurso));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptCursosPresenciaisDoCatalogoDoCalendarioGeral(idDoCurso));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idDoCurso));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idDoCurso));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(idDoCurso));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsertDoCalendarioGeral());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idDoCurso));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        //*Eventos do curso online da turmaOnline

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(UsuariosAdicionadosACursoOnline message)
        {
            // Users added to an online course are restaged on this course in both calendars. This
            // covers the general restricted and open rows, the catalog rows and the trail rows.
            var idsDoCursoOnline = message.IdCursoOnline.ToString();
            var idsDosUsuarios = string.Join(", ", message.IdsDosUsuarios);
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idsDoCursoOnline, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptCursosOnlineDoCatalogoDoCalendarioGeral(idsDoCursoOnline, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosOnlineDoCatalogo(idsDoCursoOnline, idsDosUsuarios));
            stringDeScript.AppendLine();

            // Trail blocks for this course across all trails of these users.
            stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(null, idsDoCursoOnline, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(idsDoCursoOnline, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsertDoCalendarioGeral());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idsDoCursoOnline, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }
        /// <summary>
        /// Users added to an in-person course: the same order as the online overload, using the
        /// in-person blocks.
        /// </summary>
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(UsuariosAdicionadosACursoPresencial message)
        {
            var idsDoCursoPresencial = message.IdCursoPresencial.ToString();
            var idsDosUsuarios = string.Join(", ", message.IdsDosUsuarios);
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptCursosPresenciaisDoCatalogoDoCalendarioGeral(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsertDoCalendarioGeral());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        //*Eventos do curso presencial da AulaPresencial

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(UsuariosRemovidosDeAulaPresencial message)
        {
            // Users removed from an in-person class are restaged on this course in both calendars.
            // Rows for classes of the course that they still hold are staged again.
            var idsDoCursoPresencial = message.IdCursoPresencial.ToString();
            var idsDosUsuarios = string.Join(", ", message.IdsDosUsuarios);
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptCursosPresenciaisDoCatalogoDoCalendarioGeral(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsertDoCalendarioGeral());
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        //*Eventos do curso online da turmaOnline

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(UsuariosRemovidosDeCursoOnline message)
        {
            // Removal from an online course stages only general rows. The individual course delete
            // runs with no individual staging and no copy, so these users lose every individual
            // row of the course, catalog, trail and evaluation alike.
            var idsDoCursoOnline = message.IdCursoOnline.ToString();
            var idsDosUsuarios = string.Join(", ", message.IdsDosUsuarios);
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idsDoCursoOnline, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptCursosOnlineDoCatalogoDoCalendarioGeral(idsDoCursoOnline, idsDosUsuarios));
            stringDeScript.AppendLine();

            // The individual delete comes before the general one here. Their relative order does
            // not matter, because they touch different tables.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idsDoCursoOnline, idsDosUsuarios));
            stringDeScript.AppendLine();

            // The general copy right after this delete reloads the general rows staged above.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(idsDoCursoOnline, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsertDoCalendarioGeral());

            return stringDeScript.ToString();
        }
        /// <summary>
        /// In-person removal mirrors the online one: general rows are restaged, while the
        /// individual rows of the course are only deleted.
        /// </summary>
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(UsuariosRemovidosDeCursoPresencial message)
        {
            var idsDoCursoPresencial = message.IdCursoPresencial.ToString();
            var idsDosUsuarios = string.Join(", ", message.IdsDosUsuarios);
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptCursosPresenciaisDoCatalogoDoCalendarioGeral(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(idsDoCursoPresencial, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsertDoCalendarioGeral());

            return stringDeScript.ToString();
        }


        //*Eventos de usuarios

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(UsuarioCriadoEvento message)
        {
            // Every user of the message is rebuilt in one batch; an empty list drops the user
            // filter.
            var idsDosUsuarios = string.Join(", ", message.IdsDosUsuarios);
            var stringDeScript = new StringBuilder();

            // No course filter: every course is evaluated for these users.
            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(null, idsDosUsuarios));
            stringDeScript.AppendLine();

            // In-person general rows for these users, over every course, because the course filter
            // is null.
            stringDeScript.AppendLine(MontarScriptCursosPresenciaisDoCatalogoDoCalendarioGeral(null, idsDosUsuarios));
            stringDeScript.AppendLine();

            // Online general rows. Within this call the restricted pass runs before the open pass.
            stringDeScript.AppendLine(MontarScriptCursosOnlineDoCatalogoDoCalendarioGeral(null, idsDosUsuarios));
            stringDeScript.AppendLine();

            // The course ids are null, so all of these users' general calendar rows are replaced.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(null, idsDosUsuarios));
            stringDeScript.AppendLine();

            // For a new user only the general calendar is written. No individual section or
            // individual delete is emitted.
            stringDeScript.AppendLine(MontarScriptDeInsertDoCalendarioGeral());

            return stringDeScript.ToString();

        }
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(UsuarioAlteradoEvento message)
        {
            // Every user of the message is rebuilt. A change in profile can alter target groups, so
            // every course is re-evaluated.
            var idsDosUsuarios = string.Join(", ", message.IdsDosUsuarios);
            var stringDeScript = new StringBuilder();

            // The same sequence as for a created user: support, in-person and online general rows,
            // user-scoped delete, copy.
            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(null, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptCursosPresenciaisDoCatalogoDoCalendarioGeral(null, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptCursosOnlineDoCatalogoDoCalendarioGeral(null, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(null, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsertDoCalendarioGeral());

            return stringDeScript.ToString();

        }


        //* Evento da matrícula no curso realizado.
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(CursoRealizado message)
        {
            // A registered enrolment restages one course for one user, in the individual calendar
            // only.
            var idDoCurso = message.IdCurso.ToString();
            var tipoDoCurso = message.TipoCurso;
            var idDoUsuario = message.IdUsuario.ToString();
            var stringDeScript = new StringBuilder();

            // The course and user filters narrow the support tables, including
            // @usuarioStatusCursoPresencial.
            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idDoCurso, idDoUsuario));
            stringDeScript.AppendLine();

            switch (tipoDoCurso)
            //1 = presencial; 2 = Online.
            {
                case 1:
                    {
                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idDoCurso, idDoUsuario));
                        stringDeScript.AppendLine();
                        stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idDoCurso, idDoUsuario));
                        break;
                    }
                case 2:
                    {
                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDoCatalogo(idDoCurso, idDoUsuario));
                        stringDeScript.AppendLine();
                        stringDeScript.AppendLine(MontarScriptDosCursosOnlineDeTrilha(null, idDoCurso, idDoUsuario));
                        break;
                    }
                default:
                    // Types other than 1 and 2 end the method with an empty string.
                    return string.Empty;
            }
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idDoCurso, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        //*Evento da aula realizada.

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(AulaRealizada message)
        {
            // A held class for one user: in-person catalog and trail blocks only, as with
            // attendance.
            var idDoCurso = message.IdCurso.ToString();
            var idDoUsuario = message.IdUsuario.ToString();
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio(idDoCurso, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDoCatalogo(idDoCurso, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDosCursosPresenciaisDeTrilha(null, idDoCurso, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoCurso(idDoCurso, idDoUsuario));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        //* Evento do conteudo alterado.
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(ConteudoAlterado message)
        {
            // The content id is the only filter. It goes in as the third parameter of the CMS
            // builder, so every trail holding this content is restaged for all of its users.
            var idDoConteudo = message.IdConteudo.ToString();

            var stringDeScript = new StringBuilder();

            // Full, unfiltered support script, needed here to declare @temp.
            stringDeScript.AppendLine(MontarScriptDeGeracaoDosDadosDeApoio());

            stringDeScript.AppendLine(MontarScriptDosConteudosDaTrilha(null, null, idDoConteudo));
            stringDeScript.AppendLine();

            // Removes every CMSTrilha row of this content, whatever the trail or user, before the
            // copy.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDosItensDoConteudo(idDoConteudo));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDeInsert());

            return stringDeScript.ToString();
        }


        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(SolicitacaoComFluxoDeAprovacaoCriada message)
        {
            // The approvers become an IN list. Both builders drop the filter on an empty list, so
            // the delete and the insert always cover the same set of approvers.
            var idsDosAprovadores = string.Join(", ", message.IdsDosAprovadores);

            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDasSolicitacoesDosUsuarios(idsDosAprovadores));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasSolicitacoesDosUsuarios(idsDosAprovadores));

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Approval uses the same rebuild. Once the request or the approval is no longer Pendente,
        /// it stops matching the insert.
        /// </summary>
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(SolicitacaoComFluxoDeAprovacaoAprovada message)
        {
            var idsDosAprovadores = string.Join(", ", message.IdsDosAprovadores);

            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDasSolicitacoesDosUsuarios(idsDosAprovadores));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasSolicitacoesDosUsuarios(idsDosAprovadores));

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Rejection uses the same rebuild for the listed approvers.
        /// </summary>
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(SolicitacaoComFluxoDeAprovacaoReprovada message)
        {
            var idsDosAprovadores = string.Join(", ", message.IdsDosAprovadores);

            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDasSolicitacoesDosUsuarios(idsDosAprovadores));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasSolicitacoesDosUsuarios(idsDosAprovadores));

            return stringDeScript.ToString();
        }


        /// <summary>
        /// Cancellation uses the same rebuild for the listed approvers.
        /// </summary>
        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(SolicitacaoComFluxoDeAprovacaoCancelada message)
        {
            var idsDosAprovadores = string.Join(", ", message.IdsDosAprovadores);

            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDasSolicitacoesDosUsuarios(idsDosAprovadores));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasSolicitacoesDosUsuarios(idsDosAprovadores));

            return stringDeScript.ToString();
        }


        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(AlteradosPossiveisAprovadoresDaSolicitacao message)
        {
            // Former and current approvers are merged with Enumerable.Union, which drops
            // duplicates: {1, 2} and {2, 3} give "1, 2, 3". Former approvers lose rows they no
            // longer match, and current ones gain theirs.
            var idsDosAprovadores = string.Join(", ", message.IdsDosAntigosAprovadores.Union(message.IdsDosAprovadoresAtuais));

            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDasSolicitacoesDosUsuarios(idsDosAprovadores));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasSolicitacoesDosUsuarios(idsDosAprovadores));

            return stringDeScript.ToString();
        }

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(SolicitacoesDeInscricaoDaTurmaExcluidas message)
        {
            // Every possible approver of the class's removed requests is rebuilt.
            var idsDosAprovadores = string.Join(", ", message.IdsDeTodosOsPossiveisAprovadores);

            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDasSolicitacoesDosUsuarios(idsDosAprovadores));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasSolicitacoesDosUsuarios(idsDosAprovadores));

            return stringDeScript.ToString();
        }


        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(UsuariosAdicionadosNaAvaliacaoOuPesquisa message)
        {
            // Users added to a standalone evaluation or survey have their AvaliacaoPesquisaUsuario
            // rows for it deleted and inserted again, directly and with no staging.
            var idsDosUsuarios = string.Join(", ", message.IdsDosUsuarios);

            var stringDeScript = new StringBuilder();

            // Both helpers write the user IN list without checking it, so the event is expected to
            // carry at least one user id.
            stringDeScript.AppendLine(MontarScriptDeExclusaoDasAvaliacoesDosUsuarios(message.IdDaAvaliacaoOuPesquisa, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasAvaliacoesDosUsuarios(message.IdDaAvaliacaoOuPesquisa, idsDosUsuarios));

            return stringDeScript.ToString();
        }

        public static string MontarScriptParaAtualizacaoDoCalendarioDosUsuarios(UsuariosRemovidosDaAvaliacaoOuPesquisa message)
        {
            // Only a delete is emitted, so the rows of these users for this evaluation disappear.
            var idsDosUsuarios = string.Join(", ", message.IdsDosUsuarios);

            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDeExclusaoDasAvaliacoesDosUsuarios(message.IdDaAvaliacaoOuPesquisa, idsDosUsuarios));

            return stringDeScript.ToString();
        }


        //*Implementação de métodos privados

        private static string MontarScriptDeGeracaoDosDadosDeApoio(string idsDosCursos = null, string idsDosUsuarios = null)
        {
            // Builds the preamble that every staging block depends on: @base_date, six table
            // variables and the fills of the four helper tables. Table variables live only for one
            // batch, so this text and the blocks that use it must run together.
            var stringDeScript = new StringBuilder();

            // @base_date is read only by the in-person branch of the leader efficacy block, as the
            // calendar date for an evaluation already open.
            stringDeScript.AppendLine("declare @base_date datetime = 0;");
            stringDeScript.AppendLine();

            //Geração da tabela temporária que conterá o ids dos cursos que não possuem a indicação de público alvo
            stringDeScript.AppendLine(
                @"
    declare @ids_cursos_sem_indicado_para table (
		idCurso int not null
	);
");
            stringDeScript.AppendLine();

            //Geração da tabela temporária que conterá o ids dos cursos indicados para os usuários
            stringDeScript.AppendLine(
                @"
   declare @curso_indicado_para_usuario table(
		idCurso int not null,
		idUsuario int not null
	);
");
            stringDeScript.AppendLine();

            //Geração da tabela temporária que conterá o ids dos cursos restritos para os usuários
            stringDeScript.AppendLine(
                @"
   declare @curso_restrito_para_usuario table(
		idCurso int not null,
		idUsuario int not null
	);
");
            stringDeScript.AppendLine();

            //Geração da tabela temporária que irá armazenar os itens no calendário geral
            stringDeScript.AppendLine(
                @"
    declare @tempGeral table (
		IdUsuario int not null,
		IdCurso int not null,
		IdTurma int not null,
		IdIdioma int not null,
		Tipo nvarchar(100) not null,
		Titulo nvarchar(255) not null,
		DataInicial datetime not null,
		IdAgenda int null,
		IdAula int null,
		Vagas int null,
		DataFinal datetime null,
		TituloAula nvarchar(255) null,
		HorarioInicial nvarchar(8) null,
		HorarioFinal nvarchar(8) null,
		UsuarioEhDoPublicoAlvo int not null,
		UsuarioInscrito bit not null,
		DataCalendario datetime null,
        Mandatorio int null	
	);
");
            stringDeScript.AppendLine();

            //Geração da tabela temporária que irá armazenar os itens no calendário individual
            stringDeScript.AppendLine(
                @"
    declare @temp table(
		Id int not null Identity,
		IdUsuario int not null,
		IdIdioma int not null,
		DataInicial datetime null,
		DataFinal datetime null,
		DataCalendario datetime null,
		DataPrazoCancelamento datetime null,
		TipoConteudo varchar(100) not null,
		TipoConteudoLabel varchar(100) null,
		TituloConteudo varchar(400) null,
		TituloIdentificador1 varchar(400) null,
		Identificador1 int not null,
		Identificador2 int null,
		Identificador3 int null,
		Identificador4 int null,
		HorarioInicial varchar(10) null,
		HorarioFinal varchar(10) null,
		UsuarioInscrito bit null,
		Status bit not null,
        Mandatorio int null	
	);
");
            stringDeScript.AppendLine();

            // @usuarioStatusCursoPresencial gets one row per student and in-person course.
            // ConcluiuCurso is 1 when every class of the course has a concluded or dispensed
            // enrolment. The in-person evaluation blocks read it to set Status.
            stringDeScript.AppendLine(
    @"
    declare @usuarioStatusCursoPresencial table (
		ConcluiuCurso bit not null,
		idAluno int not null,
		IdCurso int not null	
	);
");
            stringDeScript.AppendLine();

            //Setando a data base, que se trata da data do dia caso seja antes das 21 horas ou caso sejas depois das 21 horas será o dia posterior
            stringDeScript.AppendLine(
                @"
    if datepart(hour, getdate()) > 21
		set @base_date = convert(date, dateadd(day, 1, getdate()));
	else 
		set @base_date = Convert(date, getdate());
");
            // Worked example for @base_date: at 21:59 the hour is 21, which is not above 21, so
            // today's date is used. From 22:00 on, the next day's date is used.
            stringDeScript.AppendLine();

            // Courses that are active, not marked for deletion, published by today and have no
            // CursoIndicadoPara row, found by the left join leaving cip.IdCurso null. The staging
            // blocks treat these as open to every target group.
            stringDeScript.AppendLine(
                @"
    insert into @ids_cursos_sem_indicado_para 
	select distinct c.Id From Curso c (NOLOCK)
	left join CursoIndicadoPara cip (NOLOCK) on cip.IdCurso =  c.Id
	where c.Status = 'Ativo' and c.MarcadoParaExclusao <> 1 and cip.IdCurso is null and c.DataDePublicacao <= Convert(date, getdate())
");
            // The course filter continues the where clause of the insert just emitted, so it has
            // to be appended before the next statement's text.
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            // The next literal opens with ";with" because a common table expression must follow a
            // terminated statement. The insert above ends without a semicolon, possibly after an
            // appended filter.
            stringDeScript.AppendLine();

            //Geração da tabela temporária ustatusCursoPresencial que indica se o usuário concluiu ou não o curso presencial
            stringDeScript.AppendLine(
                 @"
    ;with apquant as(
		select count(ap.Id) as qnt, c.Id as IdCurso
		from Curso c (NOLOCK)
		join AulaPresencial ap (NOLOCK) on ap.IdCursoPresencial = c.Id
		group by c.Id
	)

	insert into @usuarioStatusCursoPresencial
	select 
		case
			when count(map.IdAluno) = max(apq.qnt) then 1
			else 0
		end as ConcluiuCurso,
		map.IdAluno as IdAluno,
		c.Id as IdCurso
	from Curso c (NOLOCK)
	join AulaPresencial ap (NOLOCK) on ap.IdCursoPresencial = c.Id
	left join MatriculaAulaPresencial map (NOLOCK) on map.IdAulaPresencial = ap.Id and map.IdCursoPresencial = c.Id and (map.Status = 'Concluido' or map.Status = 'Dispensado')
    left join Aluno al (NOLOCK) on map.IdAluno = al.IdPapel
	left join apquant apq on apq.IdCurso = c.Id 
	where c.Status = 'Ativo' and IdAluno is not null	
");
            // These filters land inside the where clause of the insert above, so they must be
            // appended before the group by that follows. User ids are matched on al.IdUsuario,
            // since MatriculaAulaPresencial stores the Aluno role id.
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and al.IdUsuario in ({idsDosUsuarios})");
            // Groups per student and course. A course with 3 AulaPresencial rows and a student
            // with 3 concluded or dispensed enrolments gives count 3 = max(qnt) 3, so
            // ConcluiuCurso is 1; with 2 enrolments it is 0. Students with no such enrolment are
            // dropped by IdAluno is not null.
            stringDeScript.AppendLine("group by map.IdAluno, c.Id;");
            stringDeScript.AppendLine();

            // Pairs each active course that has CursoIndicadoPara with each user in one of its
            // target groups. The membership must still be open (DataFinal null or after today) and
            // the user must be Ativo or TrocaDeSenha.
            stringDeScript.AppendLine(
                 @"
    insert into @curso_indicado_para_usuario (idCurso, idUsuario)
	select distinct c.Id, u.IdPessoa 
    from Curso c (NOLOCK)
	inner join CursoIndicadoPara cip (NOLOCK) on cip.IdCurso = c.Id
	inner join PublicoAlvo pa3 (NOLOCK) on pa3.Id = cip.idPublicoAlvo 
	inner join UsuarioPublicoAlvo upa (NOLOCK) on (upa.DataFinal is null or upa.DataFinal > Convert(date, getdate())) AND pa3.Id = UPA.IdPublicoAlvo
	inner join Usuario u (NOLOCK) on upa.IdUsuario = u.IdPessoa and (u.Status = 'Ativo' or u.Status = 'TrocaDeSenha')	
	inner join PublicoAlvo pa (NOLOCK) on pa.Id = upa.IdPublicoAlvo and pa.Hierarquia like pa3.Hierarquia
    where c.Status = 'Ativo' and c.MarcadoParaExclusao = 0
");
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            // Users are matched on u.IdPessoa, the person id stored in IdUsuario of every staging
            // row.
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");
            stringDeScript.AppendLine();

            // Same pairing against CursoRestritoPara. The general calendar blocks read it to
            // decide whether a non-public course is visible to the user.
            stringDeScript.AppendLine(
                 @"
    insert into @curso_restrito_para_usuario (idCurso, idUsuario)
	select distinct c.Id, u.IdPessoa from Curso c (NOLOCK)
	inner join CursoRestritoPara cip (NOLOCK) on cip.IdCurso = c.Id
	inner join PublicoAlvo pa3 (NOLOCK) on pa3.Id = cip.idPublicoAlvo 
	inner join UsuarioPublicoAlvo upa (NOLOCK) on (upa.DataFinal is null or upa.DataFinal > Convert(date, getdate())) AND pa3.Id = UPA.IdPublicoAlvo
	inner join Usuario u (NOLOCK) on upa.IdUsuario = u.IdPessoa and (u.Status = 'Ativo' or u.Status = 'TrocaDeSenha')	
	inner join PublicoAlvo pa (NOLOCK) on pa.Id = upa.IdPublicoAlvo and pa.Hierarquia like pa3.Hierarquia
    where c.Status = 'Ativo' and c.MarcadoParaExclusao = 0
");
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            // Returns only the declarations and helper fills. The caller appends the staging
            // blocks after this text in the same batch.
            return stringDeScript.ToString();

        }

        /// <summary>
        /// Online catalog staging: the class rows first, then the post-course evaluation rows, both
        /// under the same course and user filters.
        /// </summary>
        private static string MontarScriptDosCursosOnlineDoCatalogo(string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDasTurmasDosCursosOnlineDoCatalogo(idsDosCursos, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasAvaliacoesPosDosCursosOnlineDoCatalogo(idsDosCursos, idsDosUsuarios));

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Stages the classes of online catalog courses in which the user is enrolled and has not
        /// concluded. Identificador1 holds the course id and Identificador2 the class id, which the
        /// course delete matches.
        /// </summary>
        private static string MontarScriptDasTurmasDosCursosOnlineDoCatalogo(string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // This insert into @temp has no column list, so the 19 values map by position onto the
            // columns after the identity Id; the names given with "as" do not place them.
            // DataCalendario picks a future class start, then a future publication date, then the
            // class end; a class starting in three days shows on that day.
            stringDeScript.AppendLine(
                @"
    insert into @temp
	select distinct
		u.IdPessoa as IdUsuario,
		ct.IdIdioma as IdIdioma,
		case 
			when tuo.DataInicial is not null then tuo.DataInicial
			else c.DataDePublicacao
		end as DataInicial,
		tuo.DataFinal as DataFinal,
		case 
			when tuo.DataInicial is not null and tuo.DataInicial > Convert(date, getdate()) then tuo.DataInicial
			when c.DataDePublicacao > Convert(date, getdate()) then c.DataDePublicacao
			when tuo.DataFinal is not null then tuo.DataFinal
			else null
		end as DataCalendario,
		null as DataPrazoCancelamento,
		'CursoOnlineCatalogo' as TipoConteudo,
		'online' as TipoConteudoLabel,
		ct.Titulo as TituloConteudo,
		null as TituloIdentificador1,
		c.Id as Identificador1,
		tuo.Id as Identificador2,
		null as Identificador3,
		null as Identificador4,
		tuo.HorarioInicial as HorarioInicial,
		tuo.HorarioFinal as horarioFinal,
		1 as UsuarioInscrito,
		1 as Status,
        0 as Mandatorio
	 From CursoOnlineAluno coa (NOLOCK)
	join TurmaOnline tuo (NOLOCK) on tuo.Id = coa.IdTurmaOnline
	join Curso c (NOLOCK) on c.Id = coa.IdCursoOnline
	join T_CursoTraducao ct (NOLOCK) on ct.IdCurso = c.Id
	join Aluno a (NOLOCK) on a.IdPapel = coa.IdAluno
	join Usuario u (NOLOCK) on u.IdPessoa = a.IdUsuario and  u.Status <> 'Demitido' 
	where c.Status = 'Ativo' and c.MarcadoParaExclusao <> 1 and c.DataDePublicacao <= Convert(date, getdate()) and c.Grupo = 'Catalogo'
		and coa.Status <> 'Concluido' and coa.Status <> 'ConcluidoComPendencias'
		and (tuo.DataInicial >= Convert(date, getdate()) or c.DataDePublicacao >= Convert(date, getdate()) or tuo.DataFinal >= Convert(date, getdate()))
");
            // Filters are appended after the literal's where clause and join it with "and".
            // Passing "5, 9" yields "and c.Id in (5, 9)".
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Stages certificate-required evaluations of online catalog courses for enrolled users.
        /// Identificador1 holds the evaluation id and Identificador2 the CursoAvaliacaoPesquisa id,
        /// which the course delete and the evaluation delete match.
        /// </summary>
        private static string MontarScriptDasAvaliacoesPosDosCursosOnlineDoCatalogo(string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // With an efficacy configuration the window starts DiasEsperaPosCursoParticipante
            // after DataFim and ends DiasPrazoResposta later, with null taken as 0. With DataFim
            // on day D, wait 7 and deadline 5, the window is D+7 to D+12; on day D+9
            // DataCalendario is D+12. Status stays 0 until the enrolment is concluded. A null
            // DataFim makes the 30-day test unknown, so the row is not staged.
            stringDeScript.AppendLine(
                @"
    insert into @temp
	Select distinct
		u.IdPessoa as IdUsuario,
		ct.IdIdioma as IdIdioma,
		case 
			when aec.Id is not null then (dateadd(day, aec.DiasEsperaPosCursoParticipante, coa.DataFim))
			when tuo.DataInicial is not null then tuo.DataInicial
			else c.DataDePublicacao
		end as DataInicial,
		case
			when aec.Id is not null then (dateadd(day, aec.DiasEsperaPosCursoParticipante + ISNULL(aec.DiasPrazoResposta,0), coa.DataFim)) 
			else null
		end as DataFinal,
		case 
			when aec.Id is not null and dateadd(day, aec.DiasEsperaPosCursoParticipante, coa.DataFim) >= Convert(date, getdate()) then dateadd(day, aec.DiasEsperaPosCursoParticipante, coa.DataFim)
			when aec.Id is not null and dateadd(day, aec.DiasEsperaPosCursoParticipante, coa.DataFim) < Convert(date, getdate()) then dateadd(day, aec.DiasEsperaPosCursoParticipante + ISNULL(aec.DiasPrazoResposta,0), coa.DataFim)
			else null
		end as DataCalendario,
		null as DataPrazoCancelamento,
		'CursoOnlineCatalogoAvaliacaoPesquisa' as TipoConteudo,
		avp.Tipo as TipoConteudoLabel,
		apt.Titulo as TituloConteudo,
		ct.Titulo as TituloIdentificador1,
		avp.Id as Identificador1,
		cap.Id as Identificador2,
		null as Identificador3,
		null as Identificador4,
		tuo.HorarioInicial as HorarioInicial,
		tuo.HorarioFinal as horarioFinal,
		null as UsuarioInscrito,
		case
			when (coa.Status <> 'Concluido' and coa.Status <> 'ConcluidoComPendencias') then 0
			else 1
		end as status,
    0 as Mandatorio	
	From CursoOnlineAluno coa (NOLOCK)
	join TurmaOnline tuo (NOLOCK) on tuo.Id = coa.IdTurmaOnline
	join Curso c (NOLOCK) on c.Id = coa.IdCursoOnline
	join T_CursoTraducao ct (NOLOCK) on ct.IdCurso = c.Id
	join Aluno a (NOLOCK) on a.IdPapel = coa.IdAluno
	join Usuario u (NOLOCK) on u.IdPessoa = a.IdUsuario and  u.Status <> 'Demitido' 
	join CursoAvaliacaoPesquisa cap (NOLOCK) on cap.IdCurso = c.Id and cap.Data < = coa.DataInscricao
	join AvaliacaoPesquisa avp (NOLOCK) on avp.Id = cap.IdAvaliacaoPesquisa
	join T_AvaliacaoPesquisaTraducao apt (NOLOCK) on apt.IdAvaliacaoPesquisa = avp.Id and ct.IdIdioma = apt.IdIdioma
	left join AvaliacaoEficaciaConfiguracao aec (NOLOCK) on aec.Id = cap.IdAvaliacaoEficaciaConfiguracao
	left join AvaliacaoPesquisaResposta apr (NOLOCK) on apr.TipoContexto = 'CursoOnline' 
		and apr.IdContexto = cap.Id
		and apr.IdUsuario = u.IdPessoa
		and apr.IdAvaliacaoPesquisa = avp.Id
	where c.Status = 'Ativo' and c.MarcadoParaExclusao <> 1 and c.DataDePublicacao <= Convert(date, getdate())
		and c.Grupo = 'Catalogo' 
		and cap.Status = 'Ativa' and avp.Status = 'Ativo' and cap.EhRequisitoParaCertificado = 1
		and (apr.Status is null or (apr.Status <> 'Aprovado' and apr.Status <> 'Reprovado'))
		and dateadd(day, 30, coa.DataFim) > Convert(date, getdate())
        and avp.Status = 'Ativo'
");
            // Same optional course and user filters, appended after the where clause.
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// In-person catalog staging: agenda rows first, then evaluation rows. Both take the same
        /// filters.
        /// </summary>
        private static string MontarScriptDosCursosPresenciaisDoCatalogo(string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDasAgendasDosCursosPresenciaisDoCatalogo(idsDosCursos, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasAvaliacoesPosDosCursosPresenciaisDoCatalogo(idsDosCursos, idsDosUsuarios));

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Stages one row per future agenda date the user has an approved AlunoAgenda for.
        /// Identificador1 to 4 hold the course, class, class group and agenda ids, so the course
        /// delete can match them by course id.
        /// </summary>
        private static string MontarScriptDasAgendasDosCursosPresenciaisDoCatalogo(string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // Only dates from today on are staged, so past meetings drop out at the next rebuild.
            // DataPrazoCancelamento carries the class group's cancellation limit, and the title
            // comes from each course translation, giving one row per language.
            stringDeScript.AppendLine(
                @"
    insert into @temp
	Select distinct
		u.IdPessoa as IdUsuario,
		ct.IdIdioma as IdIdioma,
		a.Data as DataInicial,
		null as DataFinal,
		a.Data as DataCalendario,
		tp.DataLimiteDeCancelamento as DataPrazoCancelamento,
		'CursoPresencialCatalogo' as TipoConteudo,
		'presencial' as TipoConteudoLabel,
		ct.Titulo as TituloConteudo,
		null as TituloIdentificador1,
		c.Id as Identificador1,
		ap.Id as Identificador2,
		tp.Id as Identificador3,
		a.Id as Identificador4,
		a.HorarioInicial as HorarioInicial,
		a.HorarioFinal as HorarioFinal,
		1 as UsuarioInscrito,
		1 as Status,
        0 Mandatorio
	 from AlunoAgenda aa (NOLOCK)
	join Agenda a (NOLOCK) on a.Id = aa.IdAgenda
	join TurmaPresencial tp (NOLOCK) on tp.Id = a.idTurmaPresencial
	join AulaPresencial ap (NOLOCK) on ap.Id = tp.IdAulaPresencial
	join Curso c (NOLOCK) on c.Id = ap.IdCursoPresencial
	join T_CursoTraducao ct (NOLOCK) on ct.IdCurso = c.Id
	join Aluno al (NOLOCK) on al.IdPapel = aa.IdAluno
	join Usuario u (NOLOCK) on u.IdPessoa = al.IdUsuario and  u.Status <> 'Demitido' 
	where c.Status = 'Ativo' and tp.Status = 'Ativa' and c.MarcadoParaExclusao <> 1 and c.DataDePublicacao <= Convert(date, getdate()) and c.Grupo = 'Catalogo'
		  and aa.Status = 'Aprovado' and a.Data >= Convert(date, getdate())
");
            // Course ids match c.Id and user ids u.IdPessoa; both filters are optional.
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Stages certificate-required evaluations of in-person catalog courses for users with an
        /// approved agenda. Identificador3 holds the evaluation's class id, which is null for a
        /// course-wide evaluation; the evaluation delete compares it for context type 2.
        /// </summary>
        private static string MontarScriptDasAvaliacoesPosDosCursosPresenciaisDoCatalogo(string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // DataInicial is the agenda date plus DiasEsperaPosCursoGestor, and DataFinal is the
            // date plus DiasEsperaPosCursoParticipante and DiasPrazoResposta. With agenda day D,
            // gestor wait 3, participant wait 5 and deadline 4, these are D+3 and D+9.
            // DataCalendario stays null until D+3 and then reads D+7. Z gives per-request
            // enrolment dates and is joined on the class only. Status is 1 once the matching
            // class, or the whole course per @usuarioStatusCursoPresencial, is concluded or
            // dispensed.
            stringDeScript.AppendLine(
                @"
    insert into @temp
	Select distinct
		u.IdPessoa as IdUsuario,
		ct.IdIdioma as IdIdioma,
		case 
			when aec.Id is not null then (dateadd(day, aec.DiasEsperaPosCursoGestor, a.Data))
			else a.Data 
		end as DataInicial,
		case 
			when aec.Id is not null then (dateadd(day, aec.DiasEsperaPosCursoParticipante + ISNULL(aec.DiasPrazoResposta,0), a.Data))
			else null
		end as DataFinal,
		case 
			when aec.Id is not null and (dateadd(day, aec.DiasEsperaPosCursoGestor, a.Data) <= Convert(date, getdate())) then dateadd(day, aec.DiasEsperaPosCursoGestor + ISNULL(aec.DiasPrazoResposta,0), a.Data)
			else null
		end as DataCalendario,
		null as DataPrazoCancelamento,
		'CursoPresencialCatalogoAvaliacaoPesquisa' as TipoConteudo,
		avp.Tipo as TipoConteudoLabel,
		apt.Titulo as TituloConteudo,
		ct.Titulo as TituloIdentificador1,
		avp.Id as Identificador1,
		cap.Id as Identificador2,
		cap.IdAulaPresencial as Identificador3,
		null as Identificador4,
		null as HorarioInicial,
		null as horarioFinal,
		null as UsuarioInscrito,
		case
			when cap.IdAulaPresencial is not null and (map.Id is not null and (map.Status = 'Concluido' or map.Status = 'Dispensado')) then 1
			when cap.IdAulaPresencial is null and uscp.IdCurso is not null then 1
			else 0
		end as status,
        0 as Mandatorio
	from AlunoAgenda aa (NOLOCK)
	join Agenda a (NOLOCK) on a.Id = aa.IdAgenda
	join TurmaPresencial tp (NOLOCK) on tp.Id = a.idTurmaPresencial
    INNER JOIN (     
    (SELECT U1.IdPessoa IdUsuario, AG1.IdTurmaPresencial, case when S1.Data > min(ag1.Data) then min(ag1.Data) else S1.Data end DataSolicitacao, S1.Status StatusSolicitacao, AA1.DataSolicitacao DataInscricao, AA1.Status StatusInscricao, (CASE WHEN LE.Id IS
    NOT NULL AND s1.Status = 'Aprovada' THEN 1 ELSE 0 END) ListaEspera
    FROM Usuario (NOLOCK)    U1  
    JOIN Aluno (NOLOCK) AL1 ON U1.IdPessoa = AL1.IdUsuario
    JOIN Solicitacao S1 (NOLOCK) ON AL1.IdPapel = S1.IdAluno    
    JOIN Agenda AG1 (NOLOCK) ON S1.IdTurmaPresencial = AG1.IdTurmaPresencial
    LEFT JOIN AlunoAgenda AA1 (NOLOCK) ON AL1.IdPapel = AA1.IdAluno AND AA1.IdAgenda = AG1.Id       
    LEFT JOIN TurmaPresencialListaEspera LE (NOLOCK) ON LE.IdAluno = S1.IdAluno AND LE.IdTurmaPresencial = S1.IdTurmaPresencial
    GROUP BY U1.IdPessoa
   , AG1.IdTurmaPresencial      
   , S1.Data
   , S1.Status
   , AA1.DataSolicitacao
   , AA1.Status
   , LE.Id)
    ) Z ON TP.Id = Z.IdTurmaPresencial
	join AulaPresencial ap (NOLOCK) on ap.Id = tp.IdAulaPresencial
	join Curso c (NOLOCK) on c.Id = ap.IdCursoPresencial
	join T_CursoTraducao ct (NOLOCK) on ct.IdCurso = c.Id
	join Aluno al (NOLOCK) on al.IdPapel = aa.IdAluno
	join Usuario u (NOLOCK) on u.IdPessoa = al.IdUsuario and  u.Status <> 'Demitido' 
	join CursoAvaliacaoPesquisa cap (NOLOCK) on cap.IdCurso = c.Id and Z.DataInscricao >= cap.Data
		and (cap.IdAulaPresencial is null or cap.IdAulaPresencial = ap.Id)
	join AvaliacaoPesquisa avp (NOLOCK) on avp.Id = cap.IdAvaliacaoPesquisa
	join T_AvaliacaoPesquisaTraducao apt (NOLOCK) on apt.IdAvaliacaoPesquisa = avp.Id and apt.IdIdioma = ct.IdIdioma
	left join @usuarioStatusCursoPresencial uscp on uscp.IdCurso = c.Id and uscp.IdAluno = al.IdPapel and uscp.ConcluiuCurso = 1
	left join MatriculaAulaPresencial map (NOLOCK) on map.IdCursoPresencial = c.Id and map.IdAluno = al.IdPapel and map.IdAulaPresencial = ap.Id
	left join AvaliacaoEficaciaConfiguracao aec (NOLOCK) on aec.Id = cap.IdAvaliacaoEficaciaCOnfiguracao
	left join AvaliacaoPesquisaResposta apr (NOLOCK) on (apr.TipoContexto = 'CursoPresencial' 
			or apr.TipoContexto = 'AulaPresencial')
		and apr.IdContexto = cap.Id
		and apr.IdUsuario = u.IdPessoa
		and apr.IdAvaliacaoPesquisa = avp.Id
	where c.Status = 'Ativo' and c.MarcadoParaExclusao <> 1 and c.DataDePublicacao <= Convert(date, getdate()) and c.Grupo = 'Catalogo' and aa.Status = 'Aprovado' 
		and cap.Status = 'Ativa' and avp.Status = 'Ativo' and cap.EhRequisitoParaCertificado = 1
		and (apr.Status is null or (apr.Status <> 'Aprovado' and apr.Status <> 'Reprovado'))
		and dateadd(day, 30, a.Data) > Convert(date, getdate())
        and avp.Status = 'Ativo'
");
            // Optional filters, appended after the where clause.
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        private static string MontarScriptDosCursosOnlineDeTrilha(string idsDasTrilhas = null, string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDasTurmasRestritasDosCursosOnlineDeTrilha(idsDasTrilhas, idsDosCursos, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasTurmasAbertasDosCursosOnlineDeTrilha(idsDasTrilhas, idsDosCursos, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasAvaliacoesPosDosCursosOnlineDeTrilha(idsDasTrilhas, idsDosCursos, idsDosUsuarios));

            return stringDeScript.ToString();
        }

        private static string MontarScriptDasTurmasRestritasDosCursosOnlineDeTrilha(string idsDasTrilhas = null, string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // DataFinal prefers the enrolment deadline, then PrazoDeRealizacao days after the
            // trail enrolment, then the class end. With InscritoEm on day D, PrazoDeRealizacao 30
            // and no DataPrazoConclusao, it is D+30. Mandatorio comes from TrilhaIndivItem and is
            // null when the item has no such row. At least one of the dates must be today or
            // later.
            stringDeScript.AppendLine(
                @"
        insert into @temp
		select distinct
			u.IdPessoa as IdUsuario,
			ct.IdIdioma as IdIdioma,
			case 
				when tuo.DataInicial is not null then tuo.DataInicial
				else c.DataDePublicacao
			end as DataInicial,
			case 
				when coa.DataPrazoConclusao is not null then coa.DataPrazoConclusao
				when tii.PrazoDeRealizacao is not null then dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm)
				when tuo.DataFinal is not null then tuo.DataFinal
				else null
			end as DataFinal,
			case 
				when tuo.DataInicial is not null and tuo.DataInicial >= Convert(date, getdate()) then tuo.DataInicial
				when c.DataDePublicacao > Convert(date, getdate()) then c.DataDePublicacao
				when coa.DataPrazoConclusao is not null then coa.DataPrazoConclusao
				when tii.PrazoDeRealizacao is not null then dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm)
				when tuo.DataFinal is not null then tuo.DataFinal
				else null
			end as DataCalendario,
			null as DataPrazoCancelamento,
			'CursoOnlineTrilha' as TipoConteudo,
			'online' as TipoConteudoLabel,
			ct.Titulo as TituloConteudo,
			null as TituloIdentificador1,
			c.Id as Identificador1,
			tuo.Id as Identificador2,
			t.Id as Identificador3,
			null as Identificador4,
			tuo.HorarioInicial as HorarioInicial,
			tuo.HorarioFinal as horarioFinal,
			case 
				when coa.Id is not null then 1
				else 0
			end as UsuarioInscrito,
			1 as Status,
          tii.Mandatorio 
		from TrilhaIndiv ti (NOLOCK) 
		join Trilha t (NOLOCK) on ti.Idtrilha = t.Id
		join TrilhaSubTrilha st (NOLOCK) on st.IdTrilha = t.Id
		join SubTrilhaItemSubTrilha stist (NOLOCK) on stist.IdSubTrilha = st.IdSubTrilha
		join ItemSubTrilha ist (NOLOCK) on ist.id = stist.IdItemSubTrilha
		left join TrilhaIndivItem tii (NOLOCK) on tii.IdConteudo = ist.IdConteudo 
			and tii.IdSubTrilha = stist.IdSubTrilha 
			and tii.IdTrilhaIndiv = ti.Id 
			and ist.TipoConteudoTrilha = tii.TipoConteudoTrilha
		join Curso c (NOLOCK) on c.Id = ist.IdConteudo
		join T_CursoTraducao ct (NOLOCK) on ct.IdCurso = c.Id
		join TurmaOnline tuo (NOLOCK) on tuo.IdCursoOnline = c.Id
		join UsuariosTrilha ut (NOLOCK) on ut.IdUsuario = ti.IdUsuario and ut.IdTrilha = t.Id
		join Usuario u (NOLOCK) on u.IdPessoa = ut.IdUsuario
		join UsuarioPublicoAlvo upa (NOLOCK) on upa.IdUsuario = u.IdPessoa and (upa.DataFinal is null or upa.DataFinal > Convert(date, getdate()))
		join PublicoAlvo pa (NOLOCK) on pa.Id = upa.IdPublicoAlvo
		left join Aluno a (NOLOCK) on a.IdUsuario = u.IdPessoa
		left join CursoOnlineAluno coa (NOLOCK) on coa.IdAluno = a.IdPapel and coa.IdCursoOnline = ist.IdConteudo
		left join @ids_cursos_sem_indicado_para icsip on icsip.idCurso = c.Id
		left join CursoIndicadoPara cip (NOLOCK) on cip.IdCurso = c.Id 
		left join PublicoAlvo pa2 (NOLOCK) on pa2.Id = cip.IdPublicoAlvo and pa.Hierarquia like pa2.Hierarquia
		where t.Status = 'Ativo' 
        and u.Status = 'Ativo' 
        and ist.TipoConteudoTrilha = 'CursoOnline'
		and ut.Status <> 'Concluida' 
        and (coa.Id is null or coa.Status <> 'Concluido')
		and (tuo.DataInicial >= Convert(date, getdate()) or c.DataDePublicacao >= Convert(date, getdate()) 
			 or tuo.DataFinal >= Convert(date, getdate()) or coa.DataPrazoConclusao >= Convert(date, getdate())
			 or	dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm) >= Convert(date, getdate()))
		and (coa.IdAluno is not null or 
			(tuo.Tipo = 'Restrita' and (pa2.Id is not null or icsip.IdCurso is not null)))
");
            // Trail ids match t.Id, course ids c.Id and user ids u.IdPessoa; each list is
            // optional. The trail id is stored in Identificador3 for the trail delete.
            if (!string.IsNullOrWhiteSpace(idsDasTrilhas)) stringDeScript.AppendLine($"and t.Id in ({idsDasTrilhas})");
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }
        /// <summary>
        /// Stages open classes of trail online courses for every trail user, with no target-group
        /// check. A pair already staged by the restricted pass, from any trail, is left out.
        /// </summary>
        private static string MontarScriptDasTurmasAbertasDosCursosOnlineDeTrilha(string idsDasTrilhas = null, string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // The date rules match the restricted pass. The left join to @temp as t2 with
            // t2.IdUsuario null is what excludes pairs already present, so this block has to run
            // after the restricted one within the same batch.
            stringDeScript.AppendLine(
                @"
        insert into @temp
		select distinct
			u.IdPessoa as IdUsuario,
			ct.IdIdioma as IdIdioma,
			case 
				when tuo.DataInicial is not null then tuo.DataInicial
				else c.DataDePublicacao
			end as DataInicial,
			case 
				when coa.DataPrazoConclusao is not null then coa.DataPrazoConclusao
				when tii.PrazoDeRealizacao is not null then dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm)
				when tuo.DataFinal is not null then tuo.DataFinal
				else null
			end as DataFinal,
			case 
				when tuo.DataInicial is not null and tuo.DataInicial >= Convert(date, getdate()) then tuo.DataInicial
				when c.DataDePublicacao > Convert(date, getdate()) then c.DataDePublicacao
				when coa.DataPrazoConclusao is not null then coa.DataPrazoConclusao
				when tii.PrazoDeRealizacao is not null then dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm)
				when tuo.DataFinal is not null then tuo.DataFinal
				else null
			end as DataCalendario,
			null as DataPrazoCancelamento,
			'CursoOnlineTrilha' as TipoConteudo,
			'online' as TipoConteudoLabel,
			ct.Titulo as TituloConteudo,
			null as TituloIdentificador1,
			c.Id as Identificador1,
			tuo.Id as Identificador2,
			t.Id as Identificador3,
			null as Identificador4,
			tuo.HorarioInicial as HorarioInicial,
			tuo.HorarioFinal as horarioFinal,
			case 
				when coa.Id is not null then 1
				else 0
			end as UsuarioInscrito,
			1 as Status,
            tii.Mandatorio
		from TrilhaIndiv ti (NOLOCK) 
		join Trilha t (NOLOCK) on ti.Idtrilha = t.Id
		join TrilhaSubTrilha st (NOLOCK) on st.IdTrilha = t.Id
		join SubTrilhaItemSubTrilha stist (NOLOCK) on stist.IdSubTrilha = st.IdSubTrilha
		join ItemSubTrilha ist (NOLOCK) on ist.id = stist.IdItemSubTrilha
		left join TrilhaIndivItem tii (NOLOCK) on tii.IdConteudo = ist.IdConteudo 
			and tii.IdSubTrilha = stist.IdSubTrilha 
			and tii.IdTrilhaIndiv = ti.Id 
			and ist.TipoConteudoTrilha = tii.TipoConteudoTrilha
		join Curso c (NOLOCK) on c.Id = ist.IdConteudo
		join T_CursoTraducao ct (NOLOCK) on ct.IdCurso = c.Id
		join TurmaOnline tuo (NOLOCK) on tuo.IdCursoOnline = c.Id
		join UsuariosTrilha ut (NOLOCK) on ut.IdUsuario = ti.IdUsuario and ut.IdTrilha = t.Id
		join Usuario u (NOLOCK) on u.IdPessoa = ut.IdUsuario
		left join Aluno a (NOLOCK) on a.IdUsuario = u.IdPessoa
		left join CursoOnlineAluno coa (NOLOCK) on coa.IdAluno = a.IdPapel and coa.IdCursoOnline = ist.IdConteudo
		left join @temp t2 on t2.Identificador1 = c.Id and t2.IdUsuario = u.IdPessoa and t2.TipoConteudo = 'CursoOnlineTrilha'
		where t2.idUsuario is null 
        and t.Status = 'Ativo' 
        and u.Status = 'Ativo' 
        and ist.TipoConteudoTrilha = 'CursoOnline'
		and ut.Status <> 'Concluida' 
        and (coa.Id is null or coa.Status <> 'Concluido')
		and (tuo.DataInicial >= Convert(date, getdate()) or c.DataDePublicacao >= Convert(date, getdate()) 
			 or tuo.DataFinal >= Convert(date, getdate()) or coa.DataPrazoConclusao >= Convert(date, getdate())
			 or	dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm) >= Convert(date, getdate()))
		and (tuo.Tipo = 'Aberta')
");
            // Optional trail, course and user filters, appended after the where clause.
            if (!string.IsNullOrWhiteSpace(idsDasTrilhas)) stringDeScript.AppendLine($"and t.Id in ({idsDasTrilhas})");
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Stages certificate-required evaluations of trail online courses. The trail id goes in
        /// Identificador3, so the trail delete matches these rows as well as the course and
        /// evaluation deletes.
        /// </summary>
        private static string MontarScriptDasAvaliacoesPosDosCursosOnlineDeTrilha(string idsDasTrilhas = null, string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // Rows need an enrolment whose DataInscricao is on or after cap.Data, because the
            // CursoAvaliacaoPesquisa join compares against it. The date chain tries the efficacy
            // window first, then the enrolment deadline, PrazoDeRealizacao after InscritoEm, and
            // the class end. Status is 1 only after the enrolment is concluded.
            stringDeScript.AppendLine(
                @"
    insert into @temp
	Select distinct
		u.IdPessoa as IdUsuario,
		apt.IdIdioma as IdIdioma,
		case 
			when aec.Id is not null then (dateadd(day, aec.DiasEsperaPosCursoParticipante, coa.DataFim))
			when tuo.DataInicial is not null then tuo.DataInicial
			else c.DataDePublicacao
		end as DataInicial,
		case
			when aec.Id is not null then (dateadd(day, aec.DiasEsperaPosCursoParticipante + ISNULL(aec.DiasPrazoResposta,0), coa.DataFim)) 
			when coa.DataPrazoConclusao is not null then coa.DataPrazoConclusao
			when tii.PrazoDeRealizacao is not null then dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm)
			when tuo.DataFinal is not null then tuo.DataFinal
			else null
		end as DataFinal,
		case 
			when aec.Id is not null and dateadd(day, aec.DiasEsperaPosCursoParticipante, coa.DataFim) >= Convert(date, getdate()) then dateadd(day, aec.DiasEsperaPosCursoParticipante, coa.DataFim)
			when aec.Id is not null and dateadd(day, aec.DiasEsperaPosCursoParticipante, coa.DataFim) < Convert(date, getdate()) then dateadd(day, aec.DiasEsperaPosCursoParticipante + ISNULL(aec.DiasPrazoResposta,0), coa.DataFim)
			when coa.DataPrazoConclusao is not null then coa.DataPrazoConclusao
			when tii.PrazoDeRealizacao is not null then dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm)
			when tuo.DataFinal is not null then tuo.DataFinal
			else null
		end as DataCalendario,
		null as DataPrazoCancelamento,
		'CursoOnlineTrilhaAvaliacaoPesquisa' as TipoConteudo,
		avp.Tipo as TipoConteudoLabel,
		apt.Titulo as TituloConteudo,
		ct.titulo as TituloIdentificador1,
		avp.Id as Identificador1,
		cap.Id as Identificador2,
		t.Id as Identificador3,
		null as Identificador4,
		tuo.HorarioInicial as HorarioInicial,
		tuo.HorarioFinal as horarioFinal,
		null as UsuarioInscrito,
		case
			when coa.Id is null or (coa.Id is not null and coa.Status <> 'Concluido' and coa.Status <> 'ConcluidoComPendencias') then 0
			else 1
		end as status,
        tii.Mandatorio
	from TrilhaIndiv ti (NOLOCK) 
	join Trilha t (NOLOCK) on ti.Idtrilha = t.Id 
	join TrilhaSubTrilha st (NOLOCK) on st.IdTrilha = t.Id
	join SubTrilhaItemSubTrilha stist (NOLOCK) on stist.IdSubTrilha = st.IdSubTrilha
	join ItemSubTrilha ist (NOLOCK) on ist.id = stist.IdItemSubTrilha
	left join TrilhaIndivItem tii (NOLOCK) on tii.IdConteudo = ist.IdConteudo 
		and tii.IdSubTrilha = stist.IdSubTrilha 
		and tii.IdTrilhaIndiv = ti.Id 
		and ist.TipoConteudoTrilha = tii.TipoConteudoTrilha
	join Curso c (NOLOCK) on c.Id = ist.IdConteudo
	join T_CursoTraducao ct (NOLOCK) on ct.IdCurso = c.Id
	join TurmaOnline tuo (NOLOCK) on tuo.IdCursoOnline = c.Id
	join UsuariosTrilha ut (NOLOCK) on ut.IdUsuario = ti.IdUsuario and ut.IdTrilha = t.Id
	join Usuario u (NOLOCK) on u.IdPessoa = ut.IdUsuario and  u.Status <> 'Demitido' 
	left join Aluno a (NOLOCK) on a.IdUsuario = u.IdPessoa
	left join CursoOnlineAluno coa (NOLOCK) on coa.IdAluno = a.IdPapel and coa.IdCursoOnline = ist.IdConteudo
	join CursoAvaliacaoPesquisa cap (NOLOCK) on cap.IdCurso = c.Id and cap.Data < = coa.DataInscricao
	join AvaliacaoPesquisa avp (NOLOCK) on avp.Id = cap.IdAvaliacaoPesquisa
	join T_AvaliacaoPesquisaTraducao apt (NOLOCK) on apt.IdAvaliacaoPesquisa = avp.Id and apt.IdIdioma = ct.IdIdioma
	left join AvaliacaoEficaciaConfiguracao aec (NOLOCK) on aec.Id = cap.IdAvaliacaoEficaciaConfiguracao
	left join AvaliacaoPesquisaResposta apr (NOLOCK) on apr.TipoContexto = 'CursoOnline' 
		and apr.IdContexto = cap.Id
		and apr.IdUsuario = u.IdPessoa
		and apr.IdAvaliacaoPesquisa = avp.Id
	where t.Status = 'Ativo' and u.Status = 'Ativo' and ist.TipoConteudoTrilha = 'CursoOnline' and ut.Status <> 'Concluida'
		and (tuo.DataInicial >= Convert(date, getdate()) or c.DataDePublicacao >= Convert(date, getdate()) 
		or tuo.DataFinal >= Convert(date, getdate()) or coa.DataPrazoConclusao >= Convert(date, getdate())
		or	dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm) >= Convert(date, getdate()))
		and cap.Status = 'Ativa' and avp.Status = 'Ativo' and cap.EhRequisitoParaCertificado = 1
		and (apr.Status is null or (apr.Status <> 'Aprovado' and apr.Status <> 'Reprovado'))
        and avp.Status = 'Ativo'
");
            // Optional filters appended after the where clause.
            if (!string.IsNullOrWhiteSpace(idsDasTrilhas)) stringDeScript.AppendLine($"and t.Id in ({idsDasTrilhas})");
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// In-person trail staging: agenda rows first, then evaluation rows.
        /// </summary>
        private static string MontarScriptDosCursosPresenciaisDeTrilha(string idsDasTrilhas = null, string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDasAgendasDosCursosPresenciaisDeTrilha(idsDasTrilhas, idsDosCursos, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasAvaliacoesPosDosCursosPresenciaisDeTrilha(idsDasTrilhas, idsDosCursos, idsDosUsuarios));

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Stages every future agenda date of active class groups of the trail's in-person courses
        /// for each trail user, whether enrolled or not. UsuarioInscrito is 1 when any AlunoAgenda
        /// row exists for that agenda. Identificador2 holds the class id and Identificador4 the
        /// agenda id.
        /// </summary>
        private static string MontarScriptDasAgendasDosCursosPresenciaisDeTrilha(string idsDasTrilhas = null, string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // The insert has no column list, so the first a.Data lands in DataInicial by position
            // even though it is named DataCalendario. The users must be Ativo or TrocaDeSenha, the
            // trail enrolment not concluded, and the date today or later.
            stringDeScript.AppendLine(
                @"
    insert into @temp
	select  distinct
		u.IdPessoa as IdUsuario,
		ct.IdIdioma as IdIdioma,
		a.Data as DataCalendario,
		null as DataFinal,
		a.Data as DataCalendario,
		tp.DataLimiteDeCancelamento as DataPrazoCancelamento,
		'CursoPresencialTrilha' as TipoConteudo,
		'presencial' as TipoConteudoLabel,
		ct.Titulo as TituloConteudo,
		null as TituloIdentificador1,
		c.Id as Identificador1,
		ap.Id as Identificador2,
		t.Id as Identificador3,
		a.Id as Identificador4,
		a.HorarioInicial as HorarioInicial,
		a.HorarioFinal as horarioFinal,
		case 
			when aa.Id is not null then 1
			else 0
		end as UsuarioInscrito,
		1 as Status,
        tii.Mandatorio
	from TrilhaIndiv ti (NOLOCK) 
	join Trilha t (NOLOCK) on ti.IdTrilha = t.Id 
	join TrilhaSubTrilha st (NOLOCK) on st.IdTrilha = t.Id
	join SubTrilhaItemSubTrilha stist (NOLOCK) on stist.IdSubTrilha = st.IdSubTrilha
	join ItemSubTrilha ist (NOLOCK) on ist.id = stist.IdItemSubTrilha
	left join TrilhaIndivItem tii (NOLOCK) on tii.IdConteudo = ist.IdConteudo 
		and tii.IdSubTrilha = stist.IdSubTrilha 
		and tii.IdTrilhaIndiv = ti.Id
		and ist.TipoConteudoTrilha = tii.TipoConteudoTrilha
	join Curso c (NOLOCK) on c.Id = ist.IdConteudo
	join T_CursoTraducao ct (NOLOCK) on ct.IdCurso = c.Id
	join AulaPresencial ap (NOLOCK) on ap.IdCursoPresencial = c.Id
	join TurmaPresencial tp (NOLOCK) on tp.IdAulaPresencial = ap.Id
	join Agenda a (NOLOCK) on a.IdTurmaPresencial = tp.Id
	join UsuariosTrilha ut (NOLOCK) on ut.IdUsuario = ti.IdUsuario and ut.IdTrilha = t.Id
	join Usuario u (NOLOCK) on u.IdPessoa = ut.IdUsuario
	left join Aluno al (NOLOCK) on al.IdUsuario = u.IdPessoa
	left join AlunoAgenda aa (NOLOCK) on aa.IdAluno = al.IdPapel and aa.IdAgenda = a.Id
	where t.Status = 'Ativo' and (u.Status = 'Ativo' or u.Status = 'TrocaDeSenha') and ist.TipoConteudoTrilha = 'CursoPresencial'
	and ut.Status <> 'Concluida' and tp.Status = 'Ativa' and a.Data >= Convert(date, getdate())    
");
            // Optional filters; the trail id is kept in Identificador3.
            if (!string.IsNullOrWhiteSpace(idsDasTrilhas)) stringDeScript.AppendLine($"and t.Id in ({idsDasTrilhas})");
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Stages certificate-required evaluations of trail in-person courses. Identificador3 holds
        /// the evaluation's class id and Identificador4 the trail id, which is why the trail delete
        /// has a separate statement for this type.
        /// </summary>
        private static string MontarScriptDasAvaliacoesPosDosCursosPresenciaisDeTrilha(string idsDasTrilhas = null, string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // The dates follow the catalog rules, but once no efficacy configuration applies they
            // fall back to PrazoDeRealizacao after the trail enrolment. Rows stay while there is
            // no deadline or the deadline is today or later; there is no 30-day rule. Status reads
            // @usuarioStatusCursoPresencial, so the support script must have filled it earlier in
            // the batch.
            stringDeScript.AppendLine(
                @"
    insert into @temp
	Select distinct
		u.IdPessoa as IdUsuario,
		apt.IdIdioma as IdIdioma,
		case 
			when aec.Id is not null then (dateadd(day, aec.DiasEsperaPosCursoGestor, a.Data))
			else a.Data 
		end as DataInicial,
		case 
			when aec.Id is not null then (dateadd(day, aec.DiasEsperaPosCursoParticipante + ISNULL(aec.DiasPrazoResposta,0), a.Data))
			when tii.PrazoDeRealizacao is not null then dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm)
			else null
		end as DataFinal,
		case 
			when aec.Id is not null and (dateadd(day, aec.DiasEsperaPosCursoGestor, a.Data) <= Convert(date, getdate())) then dateadd(day, aec.DiasEsperaPosCursoGestor + ISNULL(aec.DiasPrazoResposta,0), a.Data)
			when tii.PrazoDeRealizacao is not null then dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm)
			else null
		end as DataCalendario,
		null as DataPrazoCancelamento,
		'CursoPresencialTrilhaAvaliacaoPesquisa' as TipoConteudo,
		avp.Tipo as TipoConteudoLabel,
		apt.Titulo as TituloConteudo,
		ct.Titulo as TituloIdentificador1,
		avp.Id as Identificador1,
		cap.Id as Identificador2,
		cap.IdAulaPresencial as Identificador3,
		t.Id as Identificador4,
		null as HorarioInicial,
		null as horarioFinal,
		null as UsuarioInscrito,
		case
			when cap.IdAulaPresencial is not null and (map.Id is not null and (map.Status = 'Concluido' or map.Status = 'Dispensado')) then 1
			when cap.IdAulaPresencial is null and uscp.IdCurso is not null then 1
			else 0
		end as status,
      tii.Mandatorio
	from TrilhaIndiv ti (NOLOCK) 
	join Trilha t (NOLOCK) on ti.Idtrilha = t.Id
	join TrilhaSubTrilha st (NOLOCK) on st.IdTrilha = t.Id
	join SubTrilhaItemSubTrilha stist (NOLOCK) on stist.IdSubTrilha = st.IdSubTrilha
	join ItemSubTrilha ist (NOLOCK) on ist.id = stist.IdItemSubTrilha
	left join TrilhaIndivItem tii (NOLOCK) on tii.IdConteudo = ist.IdConteudo 
		and tii.IdSubTrilha = stist.IdSubTrilha 
		and tii.IdTrilhaIndiv = ti.Id 
		and ist.TipoConteudoTrilha = tii.TipoConteudoTrilha
	join Curso c (NOLOCK) on c.Id = ist.IdConteudo
	join T_CursoTraducao ct (NOLOCK) on ct.IdCurso = c.Id
	join AulaPresencial ap (NOLOCK) on ap.IdCursoPresencial = c.Id
	join TurmaPresencial tp (NOLOCK) on tp.IdAulaPresencial = ap.Id
    INNER JOIN (     
    (SELECT U1.IdPessoa IdUsuario, AG1.IdTurmaPresencial, case when S1.Data > min(ag1.Data) then min(ag1.Data) else S1.Data end DataSolicitacao, S1.Status StatusSolicitacao, AA1.DataSolicitacao DataInscricao, AA1.Status StatusInscricao, (CASE WHEN LE.Id IS
    NOT NULL AND s1.Status = 'Aprovada' THEN 1 ELSE 0 END) ListaEspera
    FROM Usuario (NOLOCK)    U1  
    JOIN Aluno (NOLOCK) AL1 ON U1.IdPessoa = AL1.IdUsuario
    JOIN Solicitacao S1 (NOLOCK) ON AL1.IdPapel = S1.IdAluno    
    JOIN Agenda AG1 (NOLOCK) ON S1.IdTurmaPresencial = AG1.IdTurmaPresencial
    LEFT JOIN AlunoAgenda AA1 (NOLOCK) ON AL1.IdPapel = AA1.IdAluno AND AA1.IdAgenda = AG1.Id       
    LEFT JOIN TurmaPresencialListaEspera LE (NOLOCK) ON LE.IdAluno = S1.IdAluno AND LE.IdTurmaPresencial = S1.IdTurmaPresencial
    GROUP BY U1.IdPessoa
   , AG1.IdTurmaPresencial      
   , S1.Data
   , S1.Status
   , AA1.DataSolicitacao
   , AA1.Status
   , LE.Id)
    ) Z ON TP.Id = Z.IdTurmaPresencial
	join Agenda a (NOLOCK) on a.IdTurmaPresencial = tp.Id
	join UsuariosTrilha ut (NOLOCK) on ut.IdUsuario = ti.IdUsuario and ut.IdTrilha = t.Id
	join Usuario u (NOLOCK) on u.IdPessoa = ut.IdUsuario
	left join Aluno al (NOLOCK) on al.IdUsuario = u.IdPessoa
	left join @usuarioStatusCursoPresencial uscp on uscp.IdCurso = c.Id and uscp.IdAluno = al.IdPapel and uscp.ConcluiuCurso = 1
	left join MatriculaAulaPresencial map (NOLOCK) on map.IdCursoPresencial = c.Id and map.IdAluno = al.IdPapel and map.IdAulaPresencial = ap.Id
	join CursoAvaliacaoPesquisa cap (NOLOCK) on cap.IdCurso = c.Id and Z.DataInscricao >= cap.Data
	join AvaliacaoPesquisa avp (NOLOCK) on avp.Id = cap.IdAvaliacaoPesquisa
	join T_AvaliacaoPesquisaTraducao apt (NOLOCK) on apt.IdAvaliacaoPesquisa = avp.Id and apt.IdIdioma = ct.IdIdioma
	left join AvaliacaoEficaciaConfiguracao aec (NOLOCK) on aec.Id = cap.IdAvaliacaoEficaciaCOnfiguracao
	left join AvaliacaoPesquisaResposta apr (NOLOCK) on (apr.TipoContexto = 'CursoPresencial' or apr.TipoContexto = 'TurmaPresencial') 
		and apr.IdContexto = cap.Id
		and apr.IdUsuario = u.IdPessoa
		and apr.IdAvaliacaoPesquisa = avp.Id
	where t.Status = 'Ativo' and (u.Status = 'Ativo' or u.Status = 'TrocaDeSenha') and ist.TipoConteudoTrilha = 'CursoPresencial'
		and ut.Status <> 'Concluida' 
		and (tii.PrazoDeRealizacao is null or dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm) >= Convert(date, getdate()))
		and cap.Status = 'Ativa' and avp.Status = 'Ativo' and cap.EhRequisitoParaCertificado = 1 
		and (apr.Status is null or (apr.Status <> 'Aprovado' and apr.Status <> 'Reprovado'))
        and avp.Status = 'Ativo'
");
            // Optional filters appended after the where clause.
            if (!string.IsNullOrWhiteSpace(idsDasTrilhas)) stringDeScript.AppendLine($"and t.Id in ({idsDasTrilhas})");
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Stages trail CMS items of types Arquivo, Artigo, Link and Video. The date is the
        /// PrazoDeRealizacao days after trail enrolment, or null without one. The content title is
        /// taken in the trail translation's language, giving one row per shared language.
        /// </summary>
        private static string MontarScriptDosConteudosDaTrilha(string idsDasTrilhas = null, string idsDosUsuarios = null, string idsDosConteudos = null)
        {
            var stringDeScript = new StringBuilder();

            // Rows stay while the item has no deadline or the deadline is today or later.
            // Identificador1 holds cb.Id for the content delete, and Identificador3 the trail for
            // the trail delete.
            stringDeScript.AppendLine(
                @"
    insert into @temp
	Select distinct
		u.IdPessoa as IdUsuario,
		cbt.IdIdioma as IdIdioma,
		null as DataInicial,
		case 
			when tii.PrazoDeRealizacao is not null then dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm)
			else null
		end as DataFinal,
		case 
			when tii.PrazoDeRealizacao is not null then dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm)
			else null
		end as DataCalendario,
		null as DataPrazoCancelamento,
		'CMSTrilha' as TipoConteudo,
		ist.TipoConteudoTrilha as TipoConteudoLabel,
		cbt.Titulo as TituloConteudo,
		tt.Titulo as TituloIdentificador1,
		cb.Id as Identificador1,
		null as Identificador2,
		t.Id as Identificador3,
		null as Identificador4,
		null as HorarioInicial,
		null as horarioFinal,
		null as usuarioInscrito,
		1 as status,
        tii.Mandatorio
	from TrilhaIndiv ti (NOLOCK) 
	join Trilha t (NOLOCK) on ti.Idtrilha = t.Id
	join T_TrilhaTraducao tt (NOLOCK) on tt.IdTrilha = t.Id
	join TrilhaSubTrilha st (NOLOCK) on st.IdTrilha = t.Id
	join SubTrilhaItemSubTrilha stist (NOLOCK) on stist.IdSubTrilha = st.IdSubTrilha
	join ItemSubTrilha ist (NOLOCK) on ist.id = stist.IdItemSubTrilha
	left join TrilhaIndivItem tii (NOLOCK) on tii.IdConteudo = ist.IdConteudo 
		and tii.IdSubTrilha = stist.IdSubTrilha 
		and tii.IdTrilhaIndiv = ti.Id 
		and ist.TipoConteudoTrilha = tii.TipoConteudoTrilha
	join UsuariosTrilha ut (NOLOCK) on ut.IdUsuario = ti.IdUsuario and ut.IdTrilha = t.Id
	join Usuario u (NOLOCK) on u.IdPessoa = ut.IdUsuario
	join ConteudoBase cb (NOLOCK) on cb.Id = ist.IdConteudo 
	join T_ConteudoBaseTraducao cbt (NOLOCK) on cbt.IdConteudoBase = cb.Id and tt.IdIdioma = cbt.IdIdioma
	where t.Status = 'Ativo' and (u.Status = 'Ativo' or u.Status = 'TrocaDeSenha')
		and ut.Status <> 'Concluida' and cb.Status = 'Ativo'
		and (ist.TipoConteudoTrilha = 'Arquivo' 
			or ist.TipoConteudoTrilha = 'Artigo'
			or ist.TipoConteudoTrilha = 'Link'
			or ist.TipoConteudoTrilha = 'Video')
		and (tii.PrazoDeRealizacao is null 
				or dateadd(day, tii.PrazoDeRealizacao, ut.InscritoEm) >= Convert(date, getdate()))
");
            if (!string.IsNullOrWhiteSpace(idsDasTrilhas)) stringDeScript.AppendLine($"and t.Id in ({idsDasTrilhas})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");
            // Content ids match cb.Id. ConteudoAlterado uses only this filter, leaving trails and
            // users open.
            if (!string.IsNullOrWhiteSpace(idsDosConteudos)) stringDeScript.AppendLine($"and cb.Id in ({idsDosConteudos})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Stages the three kinds of trail evaluation under the same trail and user filters.
        /// </summary>
        private static string MontarScriptDasAvaliacoesDaTrilha(string idsDasTrilhas = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDasAvaliacoesDaTrilhaComoConteudo(idsDasTrilhas, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasAvaliacoesFinaisDaTrilha(idsDasTrilhas, idsDosUsuarios));
            stringDeScript.AppendLine();

            stringDeScript.AppendLine(MontarScriptDasAvaliacoesFinaisDasSubTrilhas(idsDasTrilhas, idsDosUsuarios));

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Stages evaluations and surveys placed as trail items, until the answer in context
        /// TrilhaDeCarreira is Aprovado or Reprovado. Identificador2 holds the
        /// SubTrilhaItemSubTrilha id and Identificador3 the trail id.
        /// </summary>
        private static string MontarScriptDasAvaliacoesDaTrilhaComoConteudo(string idsDasTrilhas = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // The translation is joined on the evaluation alone, so each available language gives
            // its own row. A deadline, when present, is PrazoDeRealizacao days after the trail
            // enrolment.
            stringDeScript.AppendLine(
                @"
    insert into @temp
	select distinct
		u.IdPessoa as IdUsuario,
		apt.IdIdioma as IdIdioma,
		null as DataInicial,
		case 
			when tii.PrazoDeRealizacao is not null then DATEADD(day,tii.PrazoDeRealizacao,ut.InscritoEm)
			else null
		end as DataFinal,
		case 
			when tii.PrazoDeRealizacao is not null then DATEADD(day,tii.PrazoDeRealizacao,ut.InscritoEm)
			else null
		end as DataCalendario,
		null as DataPrazoCancelamento,
		'AvaliacaoPesquisaTrilha' as TipoConteudo,
		ap.Tipo as TipoConteudoLabel,
		apt.Titulo as TituloConteudo,
		null as TituloIdentificador1,
		ap.Id as Identificador1,
		stist.Id as Identificador2,
		t.Id as Identificador3,
		null as Identificador4,
		null as HorarioInicial,
		null as horarioFinal,
		null as UsuarioInscrito,
		1 as Status,
        tii.Mandatorio
	from TrilhaIndiv ti (NOLOCK) 
	join Trilha t (NOLOCK) on ti.Idtrilha = t.Id 
	join TrilhaSubTrilha st (NOLOCK) on st.IdTrilha = t.Id
	join SubTrilhaItemSubTrilha stist (NOLOCK) on stist.IdSubTrilha = st.IdSubTrilha
	join ItemSubTrilha ist (NOLOCK) on ist.id = stist.IdItemSubTrilha
	left join TrilhaIndivItem tii (NOLOCK) on tii.IdConteudo = ist.IdConteudo 
		and tii.IdSubTrilha = stist.IdSubTrilha 
		and tii.IdTrilhaIndiv = ti.Id 
		and ist.TipoConteudoTrilha = tii.TipoConteudoTrilha
	join UsuariosTrilha ut (NOLOCK) on ut.IdUsuario = ti.IdUsuario and ut.IdTrilha = t.Id
	join Usuario u (NOLOCK) on u.IdPessoa = ut.IdUsuario
	left join Aluno a (NOLOCK) on a.IdUsuario = u.IdPessoa
	join AvaliacaoPesquisa ap (NOLOCK) on ap.Id = ist.IdConteudo
	join T_AvaliacaoPesquisaTraducao apt (NOLOCK) on apt.IdAvaliacaoPesquisa = ap.Id
	left join AvaliacaoPesquisaResposta apr (NOLOCK) on apr.TipoContexto = 'TrilhaDeCarreira' 
        and st.Id = apr.IdContexto
		and apr.IdAvaliacaoPesquisa = ap.Id
		and apr.IdUsuario = u.IdPessoa
	where t.Status = 'Ativo' and (u.Status = 'Ativo' or u.Status = 'TrocaDeSenha')
	and (ist.TipoConteudoTrilha = 'Avaliacao' or ist.TipoConteudoTrilha = 'Pesquisa')
	and ut.Status <> 'Concluida' and (apr.Status is null or (apr.Status <> 'Aprovado' and apr.Status <> 'Reprovado'))
    and ap.Status = 'Ativo'
");
            // Optional trail and user filters appended after the where clause.
            if (!string.IsNullOrWhiteSpace(idsDasTrilhas)) stringDeScript.AppendLine($"and t.Id in ({idsDasTrilhas})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// End-of-trail evaluations are undated (all dates null) and stay until the answer is
        /// 'Aprovado' or 'Reprovado'. The trail id goes in Identificador3, where the trail delete
        /// matches it; the filters below use ut.IdTrilha and ut.IdUsuario.
        /// </summary>
        private static string MontarScriptDasAvaliacoesFinaisDaTrilha(string idsDasTrilhas = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // No distinct is used, so each joined source row becomes its own @temp row. The
            // language must be shared by the trail and the evaluation translations.
            stringDeScript.AppendLine(
                @"
    insert into @temp
	select 
		ut.IdUsuario as IdUsuario,
		apt.IdIdioma as IdIdioma,
		null as DataInicial,
		null as DataFinal,
		null as DataCalendario,
		null as DataPrazoCancelamento,
		'AvaliacaoPesquisaFinalTrilha' as TipoConteudo,
		ap.Tipo as TipoConteudoLabel,
		apt.Titulo as TituloConteudo,
		tt.Titulo as TituloIdentificador1,
		ap.Id as Identificador1,
		tap.Id as Identificador2,
		ut.IdTrilha as Identificador3,
		null as Identificador4,
		null as HorarioInicial,
		null as horarioFinal,
		null as UsuarioInscrito,
		1 as Status,
        0 as Mandatorio
	From TrilhaAvaliacaoPesquisa tap (NOLOCK)
	join T_TrilhaTraducao tt (NOLOCK) on tt.IdTrilha = tap.IdTrilha
	join UsuariosTrilha ut (NOLOCK) on ut.IdTrilha = tap.IdTrilha
    join Usuario u (NOLOCK) on u.IdPessoa = ut.IdUsuario and u.Status <> 'Demitido'
	join AvaliacaoPesquisa ap (NOLOCK) on ap.Id = tap.IdAvaliacaoPesquisa
	join T_AvaliacaoPesquisaTraducao apt (NOLOCK) on apt.IdAvaliacaoPesquisa = ap.Id and tt.IdIdioma = apt.IdIdioma
	left join AvaliacaoPesquisaResposta apr (NOLOCK) on apr.TipoContexto = 'TrilhaDeEspecializacao'
		and apr.IdContexto = tap.Id
		and apr.IdUsuario = ut.IdUsuario
	where (apr.Status is null or (apr.Status <> 'Aprovado' and apr.Status <> 'Reprovado'))
    and ap.Status = 'Ativo'
");
            if (!string.IsNullOrWhiteSpace(idsDasTrilhas)) stringDeScript.AppendLine($"and ut.IdTrilha in ({idsDasTrilhas})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and ut.IdUsuario in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Stages final subtrail evaluations for the users of every trail that contains the
        /// subtrail, until answered with a final status. Identificador2 holds the
        /// SubTrilhaAvaliacaoPesquisa id and Identificador3 the trail id.
        /// </summary>
        private static string MontarScriptDasAvaliacoesFinaisDasSubTrilhas(string idsDasTrilhas = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // A subtrail used by two trails gives one row per trail for each user of that trail,
            // each row with its own trail id in Identificador3.
            stringDeScript.AppendLine(
                @"
    insert into @temp
	select ut.IdUsuario as IdUsuario,
		apt.IdIdioma as IdIdioma,
		null as DataInicial,
		null as DataFinal,
		null as DataCalendario,
		null as DataPrazoCancelamento,
		'AvaliacaoPesquisaFinalSubTrilha' as TipoConteudo,
		ap.Tipo as TipoConteudoLabel,
		apt.Titulo as TituloConteudo,
		stt.Titulo as TituloIdentificador1,
		ap.Id as Identificador1,
		stap.Id as Identificador2,
		ut.IdTrilha as Identificador3,
		null as Identificador4,
		null as HorarioInicial,
		null as horarioFinal,
		null as UsuarioInscrito,
		1 as Status,
        0 as Mandatorio
	From SubTrilhaAvaliacaoPesquisa stap (NOLOCK)
	join T_SubtrilhaTraducao stt (NOLOCK) on stt.IdSubTrilha = stap.IdSubTrilha
	join SubTrilha st (NOLOCK) on st.Id = stap.IdSubTrilha
	join TrilhaSubTrilha tst (NOLOCK) on tst.IdSubTrilha = st.Id
	join UsuariosTrilha ut (NOLOCK) on ut.IdTrilha = tst.IdTrilha
    join Usuario u (NOLOCK) on u.IdPessoa = ut.IdUsuario and u.Status <> 'Demitido'
	join AvaliacaoPesquisa ap (NOLOCK) on ap.Id = stap.IdAvaliacaoPesquisa
	join T_AvaliacaoPesquisaTraducao apt (NOLOCK) on apt.IdAvaliacaoPesquisa = ap.Id and stt.IdIdioma = apt.IdIdioma
	left join AvaliacaoPesquisaResposta apr (NOLOCK) on apr.TipoContexto = 'SubTrilhaDeEspecializacao'
		and apr.IdContexto = stap.Id
		and apr.IdUsuario = ut.IdUsuario
	where (apr.Status is null or (apr.Status <> 'Aprovado' and apr.Status <> 'Reprovado'))
    and ap.Status = 'Ativo'
");
            // Filters use ut columns, since the trail is reached through TrilhaSubTrilha and
            // UsuariosTrilha.
            if (!string.IsNullOrWhiteSpace(idsDasTrilhas)) stringDeScript.AppendLine($"and ut.IdTrilha in ({idsDasTrilhas})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and ut.IdUsuario in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Inserts AprovacoesPendentes rows straight into CalendarioIndividualConsolidado, with no
        /// staging. Each approver with at least one pending approval of a pending request gets a
        /// row.
        /// </summary>
        private static string MontarScriptDasSolicitacoesDosUsuarios(string idsDosAprovadores = null)
        {
            var stringDeScript = new StringBuilder();
            // Joining Idioma on 1 = 1 gives one row per language. Because every other column is
            // the approver id or a constant, distinct leaves one row per approver and language: 3
            // pending approvals and 2 languages yield 2 rows.
            stringDeScript.AppendLine(
                @"
insert into CalendarioIndividualConsolidado (IdUsuario, IdIdioma, DataInicial, DataFinal,
DataCalendario, DataPrazoCancelamento, TipoConteudo, TipoConteudoLabel, TituloConteudo, 
TituloIdentificador1, Identificador1, Identificador2,Identificador3, Identificador4, 
HorarioInicial, HorarioFinal, UsuarioInscrito, Status, Mandatorio)
select distinct
	au.IdUsuario as IdUsuario,
	i.Id as IdIdioma,
	null as DataInicial,
	null as DataFinal,
	null as DataCalendario,
	null as DataPrazoCancelamento,
	'AprovacoesPendentes' as TipoConteudo,
	'check' as TipoConteudoLabel,
	null as TituloConteudo,
	null as TituloIdentificador1,
	au.IdUsuario as Identificador1,
	null as Identificador2,
	null as Identificador3,
	null as Identificador4,
	null as HorarioInicial,
	null as horarioFinal,
	null as UsuarioInscrito,
	1 as status,
    0 as Mandatorio
from AprovacaoUsuario au (NOLOCK)
join Aprovacao a (NOLOCK) on a.Id = au.IdAprovacao
join Solicitacao s (NOLOCK) on s.Id = a.IdSolicitacao
join Idioma i (NOLOCK) on 1 = 1
	where a.Status = 'Pendente'
    and s.Status = 'Pendente'
");
            // Approver filter. The matching delete takes the same list, so both act on the same
            // approvers.
            if (!string.IsNullOrWhiteSpace(idsDosAprovadores)) stringDeScript.AppendLine($"and au.IdUsuario in ({idsDosAprovadores})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Stages pending efficacy evaluations for immediate leaders, in one insert made of an
        /// online branch and an in-person branch. Rows stay while the leader has no final answer
        /// and the window end is today or later. Each language gives a row.
        /// </summary>
        private static string MontarScriptDasAvaliacoesDeEficaciaDosLideres(string idsDosLiderados = null)
        {
            var stringDeScript = new StringBuilder();

            // The online branch needs a concluded enrolment and the led user's answer; with
            // HabilitarAvalGestorAposRespUsuario 1 that answer must be final. With DataFim on day
            // D, gestor wait 10 and deadline 5, the window runs D+10 to D+15. DataCalendario is
            // D+10 until that day passes, then null.
            stringDeScript.AppendLine(
                @"
insert into @temp
select distinct 
	uhl.IdLiderImediato as IdUsuario,
	i.Id as IdIdioma,
	(dateadd(day, aec.DiasEsperaPosCursoGestor, coa.DataFim)) as DataInicial,
	(dateadd(day, aec.DiasEsperaPosCursoGestor + ISNULL(aec.DiasPrazoResposta,0), coa.DataFim))as DataFinal,
	case 
		when (dateadd(day, aec.DiasEsperaPosCursoGestor, coa.DataFim) >= Convert(date, getdate())) then dateadd(day, aec.DiasEsperaPosCursoGestor, coa.DataFim)
		else null
	end as DataCalendario,
	null as DataPrazoCancelamento,
	'AvaliacaoDeEficaciaPendente' as TipoConteudo,
	'avaliacao' as TipoConteudoLabel,
	null as TituloConteudo,
	null as TituloIdentificador1,
	uhl.IdLiderImediato as Identificador1,
	null as Identificador2,
	null as Identificador3,
	null as Identificador4,
	null as HorarioInicial,
	null as horarioFinal,
	null as UsuarioInscrito,
	1 as status,
    0 as Mandatorio
From CursoOnlineAluno coa (NOLOCK)
join Aluno al (NOLOCK) on al.IdPapel = coa.IdAluno
join Usuario u (NOLOCK) on u.IdPessoa = al.IdUsuario  and u.Status <> 'Demitido'
join UsuarioHierarquiaLMS uhl (NOLOCK) on uhl.IdUsuario = u.IdPessoa
join CursoAvaliacaoPesquisa cap (NOLOCK) on cap.IdCurso = coa.IdCursoOnline and cap.Data < = coa.DataInscricao
join AvaliacaoEficaciaConfiguracao aec (NOLOCK) on aec.Id = cap.IdAvaliacaoEficaciaCOnfiguracao
join AvaliacaoPesquisa avp (NOLOCK) on cap.IdAvaliacaoPesquisa = avp.Id
join AvaliacaoPesquisaResposta apr (NOLOCK) on apr.IdUsuario = u.IdPessoa 
		and apr.IdAvaliacaoPesquisa = cap.IdAvaliacaoPesquisa
		and TipoContexto = 'CursoOnline'
		and apr.IdContexto = cap.Id
		and (aec.HabilitarAvalGestorAposRespUsuario = 0 or (aec.HabilitarAvalGestorAposRespUsuario = 1 and (apr.Status = 'Aprovado' or apr.Status = 'Reprovado')))
join Idioma i (NOLOCK) on 1 = 1
left join AvaliacaoPesquisaResposta aprLider (NOLOCK) on aprLider.IdUsuario = uhl.IdLiderImediato
		and aprLider.IdAvaliacaoPesquisa = cap.IdAvaliacaoPesquisa
		and aprLider.TipoContexto = 'CursoOnline'
		and aprLider.IdContexto = cap.Id
where (coa.Status = 'Concluido' or coa.Status = 'ConcluidoComPendencias')
    and avp.Status = 'Ativo'
	and cap.Status = 'Ativa' and (aprLider.Status is null or (aprLider.Status <> 'Aprovado' and aprLider.Status <> 'Reprovado'))
	and (dateadd(day, aec.DiasEsperaPosCursoGestor + ISNULL(aec.DiasPrazoResposta,0), coa.DataFim) >= Convert(date, getdate()))        
");
            // Appended right after the first select, so it narrows only the online branch. With
            // "10", it keeps the leaders of user 10 and user 10 acting as a leader.
            if (!string.IsNullOrWhiteSpace(idsDosLiderados)) stringDeScript.AppendLine($"and (uhl.IdLiderImediato in (select IdLiderImediato from UsuarioHierarquiaLMS where IdLiderImediato is not null and IdUsuario in ({idsDosLiderados})) or uhl.IdLiderImediato in ({idsDosLiderados}))");
            // union all keeps the rows of both branches. Each branch's distinct only removes
            // duplicates within that branch.
            stringDeScript.AppendLine(
@"
union all

select distinct 
	uhl.IdLiderImediato as IdUsuario,
	i.Id as IdIdioma,
	(dateadd(day, aec.DiasEsperaPosCursoGestor, a.Data)) as DataInicial,
	(dateadd(day, aec.DiasEsperaPosCursoGestor + ISNULL(aec.DiasPrazoResposta,0), a.Data))as DataFinal,
	case 
		when (dateadd(day, aec.DiasEsperaPosCursoGestor, a.Data) >= Convert(date, getdate())) then dateadd(day, aec.DiasEsperaPosCursoGestor, a.Data)
		else @base_date 
	end as DataCalendario,
	null as DataPrazoCancelamento,
	'AvaliacaoDeEficaciaPendente' as TipoConteudo,
	'avaliacao' as TipoConteudoLabel,
	null as TituloConteudo,
	null as TituloIdentificador1,
	uhl.IdLiderImediato as Identificador1,
	null as Identificador2,
	null as Identificador3,
	null as Identificador4,
	null as HorarioInicial,
	null as horarioFinal,
	null as UsuarioInscrito,
	1 as status,
    0 Mandatorio
from AlunoAgenda aa (NOLOCK)
join Aluno al (NOLOCK) on al.IdPapel = aa.IdAluno
join Usuario u (NOLOCK) on u.IdPessoa = al.IdUsuario and u.Status <> 'Demitido'
join Idioma i (NOLOCK) on 1 = 1
join UsuarioHierarquiaLMS uhl (NOLOCK) on uhl.IdUsuario = u.IdPessoa
join Agenda a (NOLOCK) on a.Id = aa.IdAgenda
join TurmaPresencial tp (NOLOCK) on tp.Id = a.IdTurmaPresencial   
INNER JOIN (     
(SELECT U1.IdPessoa IdUsuario, AG1.IdTurmaPresencial, case when S1.Data > min(ag1.Data) then min(ag1.Data) else S1.Data end DataSolicitacao, S1.Status StatusSolicitacao, AA1.DataSolicitacao DataInscricao, AA1.Status StatusInscricao, (CASE WHEN LE.Id IS
NOT NULL AND s1.Status = 'Aprovada' THEN 1 ELSE 0 END) ListaEspera
FROM Usuario (NOLOCK)    U1  
JOIN Aluno (NOLOCK) AL1 ON U1.IdPessoa = AL1.IdUsuario
JOIN Solicitacao S1 (NOLOCK) ON AL1.IdPapel = S1.IdAluno    
JOIN Agenda AG1 (NOLOCK) ON S1.IdTurmaPresencial = AG1.IdTurmaPresencial
LEFT JOIN AlunoAgenda AA1 (NOLOCK) ON AL1.IdPapel = AA1.IdAluno AND AA1.IdAgenda = AG1.Id       
LEFT JOIN TurmaPresencialListaEspera LE (NOLOCK) ON LE.IdAluno = S1.IdAluno AND LE.IdTurmaPresencial = S1.IdTurmaPresencial
GROUP BY U1.IdPessoa
, AG1.IdTurmaPresencial      
, S1.Data
, S1.Status
, AA1.DataSolicitacao
, AA1.Status
, LE.Id)
) Z ON TP.Id = Z.IdTurmaPresencial
join AulaPresencial ap (NOLOCK) on ap.Id = tp.IdAulaPresencial
join CursoPresencial cp (NOLOCK) on cp.IdCurso = ap.IdCursoPresencial
join CursoAvaliacaoPesquisa cap (NOLOCK) on cap.IdCurso = cp.IdCurso and Z.DataInscricao >= cap.Data and (cap.IdAulaPresencial is null or cap.IdAulaPresencial = ap.id)
join AvaliacaoEficaciaConfiguracao aec (NOLOCK) on aec.Id = cap.IdAvaliacaoEficaciaCOnfiguracao
join AvaliacaoPesquisa avp (NOLOCK) on cap.IdAvaliacaoPesquisa = avp.Id
join AvaliacaoPesquisaResposta apr (NOLOCK) on apr.IdUsuario = u.IdPessoa 
		and apr.IdAvaliacaoPesquisa = cap.IdAvaliacaoPesquisa
		and (apr.TipoContexto = 'CursoPresencial' or apr.TipoContexto = 'AulaPresencial')
		and apr.IdContexto = cap.Id
		and (aec.HabilitarAvalGestorAposRespUsuario = 0 or (aec.HabilitarAvalGestorAposRespUsuario = 1 and (apr.Status = 'Aprovado' or apr.Status = 'Reprovado')))
left join AvaliacaoPesquisaResposta aprLider (NOLOCK) on aprLider.IdUsuario = uhl.IdLiderImediato
		and aprLider.IdAvaliacaoPesquisa = cap.IdAvaliacaoPesquisa
		and (aprLider.TipoContexto = 'CursoPresencial' or aprLider.TipoContexto = 'AulaPresencial')
		and aprLider.IdContexto = cap.Id
where (aa.Compareceu = 1 or (aa.Compareceu is null and Dispensado = 1)) and cap.Status = 'Ativa'
    and avp.Status = 'Ativo' 
	and (aprLider.Status is null or (aprLider.Status <> 'Aprovado' and aprLider.Status <> 'Reprovado'))
	and (dateadd(day, aec.DiasEsperaPosCursoGestor + ISNULL(aec.DiasPrazoResposta,0), a.Data) >= Convert(date, getdate()))
");
            // The same leader filter again, this time narrowing the in-person branch.
            if (!string.IsNullOrWhiteSpace(idsDosLiderados)) stringDeScript.AppendLine($"and (uhl.IdLiderImediato in (select IdLiderImediato from UsuarioHierarquiaLMS where IdLiderImediato is not null and IdUsuario in ({idsDosLiderados})) or uhl.IdLiderImediato in ({idsDosLiderados}))");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Inserts AvaliacaoPesquisaUsuario rows straight into CalendarioIndividualConsolidado, so
        /// no support script is needed and the caller deletes first. Identificador1 holds the
        /// evaluation id and Identificador2 the user id.
        /// </summary>
        private static string MontarScriptDasAvaliacoesDosUsuarios(int idDaAvaliacao, string idsDosUsuarios)
        {
            var stringDeScript = new StringBuilder();

            // There is one row per translation. A row stays while the answer is missing or not
            // final, and, once started, for under 30 days: with DataInicio at midnight of day D it
            // shows through day D+29.
            stringDeScript.AppendLine(
                @"
insert into CalendarioIndividualConsolidado (IdUsuario, IdIdioma, DataInicial, DataFinal,
		DataCalendario, DataPrazoCancelamento, TipoConteudo, TipoConteudoLabel, TituloConteudo, TituloIdentificador1, Identificador1, Identificador2,
		Identificador3, Identificador4, HorarioInicial, HorarioFinal, UsuarioInscrito, Status, Mandatorio)
select distinct
		u.IdPessoa as IdUsuario,
		apt.IdIdioma as IdIdioma,
		apr.DataInicio as DataInicial,
		null as DataFinal,
		null as DataCalendario,
		null as DataPrazoCancelamento,
		'AvaliacaoPesquisaUsuario' as TipoConteudo,
		ap.Tipo as TipoConteudoLabel,
		apt.Titulo as TituloConteudo,
		null as TituloIdentificador1,
		ap.Id as Identificador1,
		u.IdPessoa as Identificador2,
		null as Identificador3,
		null as Identificador4,
		null as HorarioInicial,
		null as horarioFinal,
		1 as UsuarioInscrito,
		1 as Status,
        0 Mandatorio
	from AvalPesquisaUsuario apu (NOLOCK)
	join AvaliacaoPesquisa ap (NOLOCK) on apu.IdAvaliacaoPesquisa = ap.Id
	join T_AvaliacaoPesquisaTraducao apt (NOLOCK) on apt.IdAvaliacaoPesquisa = ap.Id
	join Usuario u (NOLOCK) on u.IdPessoa = apu.IdUsuario and u.Status <> 'Demitido'
	left join AvaliacaoPesquisaResposta apr (NOLOCK) on apr.TipoContexto = 'Usuario'
		and apr.IdContexto = apu.IdUsuario
		and apr.IdAvaliacaoPesquisa = ap.Id
		and apr.IdUsuario = u.IdPessoa
	where ap.Status = 'Ativo'
        and (apr.Status is null or (apr.Status <> 'Aprovado' and apr.Status <> 'Reprovado'))
		and (apr.DataInicio is null or (dateadd(day, 30, apr.DataInicio) > Convert(date, getdate())))
");
            // The evaluation id is formatted as a number. The user list follows without a check,
            // so it must not be empty.
            stringDeScript.AppendLine($"and ap.Id = {idDaAvaliacao}");
            stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }


        /// <summary>
        /// Deletes trail rows of the given trails, optionally only for some users.
        /// </summary>
        private static string MontarScriptDeExclusaoDosItensDaTrilha(string idsDasTrilhas, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // With no trail ids, nothing is deleted and an empty string is returned.
            if (!string.IsNullOrEmpty(idsDasTrilhas))
            {
                stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('CursoPresencialTrilha', 'CursoOnlineTrilha', 
'AvaliacaoPesquisaTrilha', 'AvaliacaoPesquisaFinalTrilha', 'AvaliacaoPesquisaFinalSubTrilha', 'CursoOnlineTrilhaAvaliacaoPesquisa', 'CMSTrilha')");
                // Trail ids match Identificador3 for all these types, where the trail staging
                // blocks store t.Id or ut.IdTrilha.
                stringDeScript.AppendLine($"and Identificador3 in ({idsDasTrilhas})");
                if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and IdUsuario in ({idsDosUsuarios})");

                stringDeScript.AppendLine();
                // CursoPresencialTrilhaAvaliacaoPesquisa holds the evaluation's class id in
                // Identificador3 and the trail id in Identificador4, so it gets its own statement.
                stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('CursoPresencialTrilhaAvaliacaoPesquisa')");
                stringDeScript.AppendLine($"and Identificador4 in ({idsDasTrilhas})");
                if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and IdUsuario in ({idsDosUsuarios})");
            }
            return stringDeScript.ToString();
        }

        /// <summary>
        /// Deletes course rows and course evaluation rows of the given courses, for all trails and
        /// the catalog. The callers that use it restage trail rows with a null trail filter, which
        /// matches this scope.
        /// </summary>
        private static string MontarScriptDeExclusaoDosItensDoCurso(string idsDosCursos, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('CursoPresencialCatalogo', 'CursoOnlineCatalogo', 
'CursoPresencialTrilha', 'CursoOnlineTrilha')");
            // Identificador1 holds the course id for these four types. The list is written
            // unchecked, so it must hold at least one id.
            stringDeScript.AppendLine($"and Identificador1 in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and IdUsuario in ({idsDosUsuarios})");

            stringDeScript.AppendLine();
            stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('CursoOnlineCatalogoAvaliacaoPesquisa', 'CursoPresencialCatalogoAvaliacaoPesquisa', 
'CursoOnlineTrilhaAvaliacaoPesquisa', 'CursoPresencialTrilhaAvaliacaoPesquisa')");
            // Evaluation rows hold a CursoAvaliacaoPesquisa id in Identificador2. A row goes if
            // that id belongs to one of these courses, or if it matches no CursoAvaliacaoPesquisa
            // at all. The second case also clears such rows of other courses, within the user
            // filter when one is given.
            stringDeScript.AppendLine($"and (Identificador2 in (select Id from CursoAvaliacaoPesquisa (NOLOCK) where IdCurso in ({idsDosCursos})) or not exists (select Id from CursoAvaliacaoPesquisa (NOLOCK) where Id = Identificador2))");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and IdUsuario in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Deletes the rows of one evaluation in one context for the given users. The context type
        /// selects the staged types to search.
        /// </summary>
        private static string MontarScriptDeExclusaoDosItensDaAvaliacao(int idDaAvaliacao, int idDoContexto, int tipoDoContexto, string idsDosUsuarios)
        {
            var stringDeScript = new StringBuilder();

            // 1 selects online course evaluations, 2 and 5 in-person course evaluations, 3 trail
            // item evaluations, 6 per-user ones, 7 final trail ones and 8 final subtrail ones. Any
            // other value, 4 included, returns an empty string.
            switch (tipoDoContexto)
            {
                //curso online
                case 1:
                    {
                        stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('CursoOnlineCatalogoAvaliacaoPesquisa', 
'CursoOnlineTrilhaAvaliacaoPesquisa')");
                        break;
                    }
                //curso presencial
                case 2:
                    {
                        stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('CursoPresencialCatalogoAvaliacaoPesquisa', 
'CursoPresencialTrilhaAvaliacaoPesquisa')");

                        // For the in-person course context, the delete is also narrowed by class.
                        // Identificador3 of these rows holds
                        // CursoAvaliacaoPesquisa.IdAulaPresencial, looked up from the context id;
                        // both are null for an evaluation of the whole course.
                        stringDeScript.AppendLine($"and ISNULL(Identificador3, 0) = ISNULL((select IdAulaPresencial from CursoAvaliacaoPesquisa where Id = {idDoContexto}), 0)");
                        break;
                    }
                //trilha
                case 3:
                    {
                        stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('AvaliacaoPesquisaTrilha')");

                        break;
                    }
                //turma presencial
                case 5:
                    {
                        // Type 5 removes the same in-person types as type 2, but without the class
                        // narrowing.
                        stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('CursoPresencialCatalogoAvaliacaoPesquisa', 
'CursoPresencialTrilhaAvaliacaoPesquisa')");
                        break;
                    }
                //usuario
                case 6:
                    {
                        stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('AvaliacaoPesquisaUsuario')");
                        break;
                    }
                //final da trilha
                case 7:
                    {
                        stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('AvaliacaoPesquisaFinalTrilha')");
                        break;
                    }
                //final da subtrilha
                case 8:
                    {
                        stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('AvaliacaoPesquisaFinalSubTrilha')");
                        break;
                    }
                default:
                    return string.Empty;
            }

            // Identificador1 holds the evaluation id in every type deleted here.
            stringDeScript.AppendLine($"and Identificador1 = {idDaAvaliacao}");
            // Identificador2 holds the context: cap.Id for course evaluations, the
            // SubTrilhaItemSubTrilha id for trail items, tap.Id or stap.Id for final ones, and the
            // user id for per-user ones.
            stringDeScript.AppendLine($"and Identificador2 = {idDoContexto}");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and IdUsuario in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Deletes CMS trail rows of the given contents.
        /// </summary>
        private static string MontarScriptDeExclusaoDosItensDoConteudo(string idsDosConteudos)
        {
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('CMSTrilha')");
            // Content ids match Identificador1, where the CMS block puts cb.Id. There is no trail
            // or user filter, so the row goes for every trail and user.
            stringDeScript.AppendLine($"and Identificador1 in ({idsDosConteudos})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Deletes AprovacoesPendentes rows, optionally only for some approvers.
        /// </summary>
        private static string MontarScriptDeExclusaoDasSolicitacoesDosUsuarios(string idsDosAprovadores = null)
        {
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('AprovacoesPendentes')");
            // An empty approver list removes every AprovacoesPendentes row, which matches the
            // unfiltered insert that follows.
            if (!string.IsNullOrWhiteSpace(idsDosAprovadores)) stringDeScript.AppendLine($"and IdUsuario in ({idsDosAprovadores})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Deletes AvaliacaoDeEficaciaPendente rows, optionally only for the leaders tied to some
        /// users.
        /// </summary>
        private static string MontarScriptDeExclusaoDasAvaliacoesDeEficaciaDosLideres(string idsDosLiderados = null)
        {
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('AvaliacaoDeEficaciaPendente')");
            // The same leader scope as the staging filter: the given users' leaders, or the given
            // users acting as leaders.
            if (!string.IsNullOrWhiteSpace(idsDosLiderados)) stringDeScript.AppendLine($"and (IdUsuario in (select IdLiderImediato from UsuarioHierarquiaLMS (NOLOCK) where IdLiderImediato is not null and IdUsuario in ({idsDosLiderados})) or IdUsuario in ({idsDosLiderados}))");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Deletes one evaluation's AvaliacaoPesquisaUsuario rows for the listed users. The list is
        /// written unchecked.
        /// </summary>
        private static string MontarScriptDeExclusaoDasAvaliacoesDosUsuarios(int idDaAvaliacao, string idsDosUsuarios)
        {

            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(
                @"delete from CalendarioIndividualConsolidado where TipoConteudo in ('AvaliacaoPesquisaUsuario')");
            stringDeScript.AppendLine($"and Identificador1 = {idDaAvaliacao}");
            stringDeScript.AppendLine($"and IdUsuario in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Copies the staged individual rows into the real table. It must run after every delete
        /// that targets the same rows.
        /// </summary>
        private static string MontarScriptDeInsert()
        {
            var stringDeScript = new StringBuilder();

            // There is no filter, so the whole of @temp is copied. @temp's identity Id is left out
            // of the column list.
            stringDeScript.AppendLine(
                @"
	insert into CalendarioIndividualConsolidado (IdUsuario, IdIdioma, DataInicial, DataFinal,
		DataCalendario, DataPrazoCancelamento, TipoConteudo, TipoConteudoLabel, TituloConteudo, TituloIdentificador1, Identificador1, Identificador2,
		Identificador3, Identificador4, HorarioInicial, HorarioFinal, UsuarioInscrito, Status, Mandatorio)
	select IdUsuario, IdIdioma, DataInicial, DataFinal,
		DataCalendario, DataPrazoCancelamento, TipoConteudo, TipoConteudoLabel, TituloConteudo, TituloIdentificador1, Identificador1, Identificador2,
		Identificador3, Identificador4, HorarioInicial, HorarioFinal, UsuarioInscrito, Status, Mandatorio
    from @temp;
");
            return stringDeScript.ToString();
        }

        private static string MontarScriptCursosOnlineDoCatalogoDoCalendarioGeral(string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            stringDeScript.AppendLine(MontarScriptDasTurmasRestritasDosCursosOnlineDoCatalogoDoCalendarioGeral(idsDosCursos, idsDosUsuarios));
            stringDeScript.AppendLine();

            // Must stay after the restricted pass within the same batch.
            stringDeScript.AppendLine(MontarScriptDasTurmasAbertasDosCursosOnlineDoCatalogoDoCalendarioGeral(idsDosCursos, idsDosUsuarios));

            return stringDeScript.ToString();
        }

        private static string MontarScriptDasTurmasRestritasDosCursosOnlineDoCatalogoDoCalendarioGeral(string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // The insert names its columns, so the select order can differ from the declaration.
            // Since the where clause requires cip or icsip, UsuarioEhDoPublicoAlvo is 1 in this
            // pass. DataCalendario: with a start three days ago and an end in ten days, it reads
            // the end date.
            stringDeScript.AppendLine(
                @"
    insert into @tempGeral (idUsuario, IdCurso, IdAula, IdTurma, IdAgenda, IdIdioma, Tipo, Titulo, DataInicial,
	Vagas, TituloAula, DataFinal, DataCalendario, HorarioInicial, HorarioFinal, UsuarioEhDoPublicoAlvo, UsuarioInscrito, Mandatorio)
	select distinct
		u.IdPessoa as IdUsuario,
		c.Id as IdCurso,
		null as IdAula,
		tuo.Id as IdTurma,
		null as IdAgenda,
		ct.IdIdioma as IdIdioma,
		c.Tipo as Tipo,
		ct.Titulo as Titulo,
		case 
			when tuo.DataInicial is not null then tuo.DataInicial
			else c.DataDePublicacao
		end as DataInicial,
		tuo.NumeroDeVagas as Vagas,
		tuot.Titulo as TituloAula,
		tuo.DataFinal as DataFinal,
		case 
			when tuo.DataInicial is not null and tuo.DataInicial >= Convert(date, getdate()) then tuo.DataInicial
			when tuo.DataInicial is null and c.DataDePublicacao >= Convert(date, getdate()) then c.DataDePublicacao
			when tuo.DataFinal is not null and tuo.DataFinal >= Convert(date, getdate()) then tuo.DataFInal
			else Convert(date, getdate())
		end as DataCalendario,
		tuo.HorarioInicial as HorarioInicial,
		tuo.HorarioFinal as HorarioFinal,
		case 
			when cip.IdUsuario is not null then 1
			when icsip.IdCurso is not null then 1
			else 0
		end as UsuarioEhDoPublicoAlvo,
		case 
			when coa.Id is not null then 1
			else 0
		end as UsuarioInscrito,
        0 as Mandatorio
	From Curso c (NOLOCK)
	inner join CursoOnline co (NOLOCK) on co.IdCurso = c.Id
	inner join T_CursoTraducao ct (NOLOCK) on ct.IdCurso = c.Id
	inner join TurmaOnline tuo (NOLOCK) on tuo.IdCursoOnline = c.Id
	inner join T_TurmaOnlineTraducao tuot (NOLOCK) on tuot.IdTurmaOnline = tuo.Id and tuot.IdIdioma = ct.IdIdioma
	inner join Usuario u (NOLOCK) on (u.Status = 'Ativo' or u.Status = 'TrocaDeSenha')	
	left join Aluno a (NOLOCK) on a.IdUsuario = u.IdPessoa
	left join @ids_cursos_sem_indicado_para icsip on icsip.idCurso = c.Id
	left join @curso_restrito_para_usuario crp on crp.IdCurso = c.Id and crp.IdUsuario = u.IdPessoa
	left join @curso_indicado_para_usuario cip on cip.IdCurso = c.Id and cip.IdUsuario = u.IdPessoa
	left join CursoOnlineAluno coa (NOLOCK) on coa.IdCursoOnline = c.Id and coa.IdAluno = a.IdPapel

	where c.Status = 'Ativo' and c.MarcadoParaExclusao <> 1 and c.DataDePublicacao <= Convert(date, getdate()) and
		(tuo.DataInicial >= Convert(date, getdate()) or c.DataDePublicacao >= Convert(date, getdate()) or tuo.DataFinal >= Convert(date, getdate())) and
		(crp.IdUsuario is not null or c.Visibilidade = 'Publico') and
		(tuo.Tipo = 'Restrita' and (cip.IdUsuario is not null or icsip.IdCurso is not null))
");
            // Optional course and user filters, appended after the where clause.
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        private static string MontarScriptDasTurmasAbertasDosCursosOnlineDoCatalogoDoCalendarioGeral(string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // The leading semicolon ends any unterminated statement before the common table
            // expression. The CTE lists the user and course pairs already in @tempGeral at this
            // point.
            stringDeScript.AppendLine(
                @"
    ;with IdsCursosJaInseridosComTurmaRestrita as (
		select distinct IdCurso, IdUsuario from @tempGeral
	)

    insert into @tempGeral (idUsuario, IdCurso, IdAula, IdTurma, IdAgenda, IdIdioma, Tipo, Titulo, DataInicial,
	Vagas, TituloAula, DataFinal, DataCalendario, HorarioInicial, HorarioFinal, UsuarioEhDoPublicoAlvo, UsuarioInscrito, Mandatorio)
	select distinct
		u.IdPessoa as IdUsuario,
		c.Id as IdCurso,
		null as IdAula,
		tuo.Id as IdTurma,
		null as IdAgenda,
		ct.IdIdioma as IdIdioma,
		c.Tipo as Tipo,
		ct.Titulo as Titulo,
		case 
			when tuo.DataInicial is not null then tuo.DataInicial
			else c.DataDePublicacao
		end as DataInicial,
		tuo.NumeroDeVagas as Vagas,
		tuot.Titulo as TituloAula,
		tuo.DataFinal as DataFinal,
		case 
			when tuo.DataInicial is not null and tuo.DataInicial >= Convert(date, getdate()) then tuo.DataInicial
			when tuo.DataInicial is null and c.DataDePublicacao >= Convert(date, getdate()) then c.DataDePublicacao
			when tuo.DataFinal is not null and tuo.DataFinal >= Convert(date, getdate()) then tuo.DataFInal
			else Convert(date, getdate())
		end as DataCalendario,
		tuo.HorarioInicial as HorarioInicial,
		tuo.HorarioFinal as HorarioFinal,
		case 
			when cip.IdUsuario is not null then 1
			when icsip.IdCurso is not null then 1
			else 0
		end as UsuarioEhDoPublicoAlvo,
		case 
			when coa.Id is not null then 1
			else 0
		end as UsuarioInscrito,
        0 as Mandatorio
	From Curso c (NOLOCK)
	inner join CursoOnline co (NOLOCK) on co.IdCurso = c.Id
	inner join T_CursoTraducao ct (NOLOCK) on ct.IdCurso = c.Id
	inner join TurmaOnline tuo (NOLOCK) on tuo.IdCursoOnline = c.Id
	inner join T_TurmaOnlineTraducao tuot (NOLOCK) on tuot.IdTurmaOnline = tuo.Id and tuot.IdIdioma = ct.IdIdioma
	inner join Usuario u (NOLOCK) on (u.Status = 'Ativo' or u.Status = 'TrocaDeSenha')	
	left join Aluno a (NOLOCK) on a.IdUsuario = u.IdPessoa
	left join @ids_cursos_sem_indicado_para icsip on icsip.idCurso = c.Id
	left join @curso_restrito_para_usuario crp on crp.IdCurso = c.Id and crp.IdUsuario = u.IdPessoa
	left join @curso_indicado_para_usuario cip on cip.IdCurso = c.Id and cip.IdUsuario = u.IdPessoa
	left join CursoOnlineAluno coa (NOLOCK) on coa.IdCursoOnline = c.Id and coa.IdAluno = a.IdPapel
	
	left join IdsCursosJaInseridosComTurmaRestrita ictr on ictr.IdUsuario = u.IdPessoa and ictr.IdCurso = c.Id
	where ictr.IdCurso is null and c.Status = 'Ativo' and c.MarcadoParaExclusao <> 1 and c.DataDePublicacao <= Convert(date, getdate()) and
		(tuo.DataInicial >= Convert(date, getdate()) or c.DataDePublicacao >=Convert(date, getdate()) or tuo.DataFinal >= Convert(date, getdate())) and
		(crp.IdUsuario is not null or c.Visibilidade = 'Publico') and
		(tuo.Tipo = 'Aberta')
");
            // Optional course and user filters.
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Stages every future agenda date of active in-person classes for each active user who can
        /// see the course. UsuarioEhDoPublicoAlvo is 1 for target-group users or courses with no
        /// target group, and 0 otherwise.
        /// </summary>
        private static string MontarScriptCursosPresenciaisDoCatalogoDoCalendarioGeral(string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // UsuarioInscrito is 1 only for an approved AlunoAgenda on that agenda. Unlike the
            // online restricted pass, no target-group condition removes rows here.
            stringDeScript.AppendLine(
                @"
    insert into @tempGeral (idUsuario, IdCurso, IdAula, IdTurma, IdAgenda, IdIdioma, Tipo, Titulo, DataInicial,
	Vagas, TituloAula, DataFinal, DataCalendario, HorarioInicial, HorarioFinal, UsuarioEhDoPublicoAlvo, UsuarioInscrito, Mandatorio)	
	select distinct
		u.IdPessoa as IdUsuario,
		c.Id as IdCurso,
		ap.Id as IdAula,
		tp.Id as IdTurma,
		a.Id as IdAgenda,
		ct.IdIdioma as IdIdioma,
		c.Tipo as Tipo,
		ct.Titulo as Titulo,
		a.Data as DataInicial,
		tp.NumeroDeVagas as Vagas,
		tpt.Titulo as TituloAula,
		null as DataFinal,
		a.Data as DataCalendario,
		a.HorarioInicial as HorarioInicial,
		a.HorarioFinal as HorarioFinal,
		case 
			when cip.IdUsuario is not null then 1
			when icsip.IdCurso is not null then 1
			else 0
		end as UsuarioEhDoPublicoAlvo,
		case 
			when aa.Id is not null and aa.Status = 'Aprovado' then 1
			else 0
		end as UsuarioInscrito,
        0 as Mandatorio
	From Curso c (NOLOCK)
	inner join CursoPresencial cp (NOLOCK) on cp.IdCurso = c.Id
	inner join T_CursoTraducao ct (NOLOCK) on ct.IdCurso = c.Id
	inner join AulaPresencial ap (NOLOCK) on ap.IdCursoPresencial = c.Id
	inner join TurmaPresencial tp (NOLOCK) on tp.IdAulaPresencial = ap.Id
	inner join T_TurmaPresencialTraducao tpt (NOLOCK) on tpt.IdTurmaPresencial = tp.Id and tpt.IdIdioma = ct.IdIdioma
	inner join Agenda a (NOLOCK) on a.IdTurmaPresencial = tp.Id
	inner join Usuario u (NOLOCK) on (u.Status = 'Ativo'	or u.Status = 'TrocaDeSenha')
	left join Aluno al (NOLOCK) on al.IdUsuario = u.IdPessoa
	left join @ids_cursos_sem_indicado_para icsip on icsip.idCurso = c.Id
	left join @curso_restrito_para_usuario crp on crp.IdCurso = c.Id and crp.IdUsuario = u.IdPessoa
	left join @curso_indicado_para_usuario cip on cip.IdCurso = c.Id and cip.IdUsuario = u.IdPessoa
	left join AlunoAgenda aa (NOLOCK) on aa.idAgenda = a.Id and aa.IdAluno = al.IdPapel 
	
	where c.Status = 'Ativo' and tp.Status = 'Ativa' and c.MarcadoParaExclusao <> 1 and c.DataDePublicacao <= Convert(date, getdate()) and a.data >= Convert(date, getdate()) 
        and (crp.IdUsuario is not null or c.Visibilidade = 'Publico')        
");
            // Optional course and user filters, appended after the where clause.
            if (!string.IsNullOrWhiteSpace(idsDosCursos)) stringDeScript.AppendLine($"and c.Id in ({idsDosCursos})");
            if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and u.IdPessoa in ({idsDosUsuarios})");

            return stringDeScript.ToString();
        }

        /// <summary>
        /// Deletes general calendar rows by course, by user, or both.
        /// </summary>
        private static string MontarScriptDeExclusaoDosItensDoCursoDoCalendarioGeral(string idsDosCursos = null, string idsDosUsuarios = null)
        {
            var stringDeScript = new StringBuilder();

            // Without course ids the statement starts bare, so the user filter has to open its own
            // where clause.
            if (string.IsNullOrWhiteSpace(idsDosCursos))
            {
                // With neither list, the whole CalendarioGeralConsolidado table is cleared,
                // matching an unfiltered rebuild in @tempGeral.
                stringDeScript.AppendLine(
                @"delete from CalendarioGeralConsolidado");
                if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"where IdUsuario in ({idsDosUsuarios})");
            }
            else
            {
                // With course ids, the user filter joins the where clause with "and".
                stringDeScript.AppendLine($"delete from CalendarioGeralConsolidado where IdCurso in ({idsDosCursos})");
                if (!string.IsNullOrWhiteSpace(idsDosUsuarios)) stringDeScript.AppendLine($"and IdUsuario in ({idsDosUsuarios})");
            }

            return stringDeScript.ToString();
        }


        private static string MontarScriptDeInsertDoCalendarioGeral()
        {
            var stringDeScript = new StringBuilder();

            // Two rows for the same user and agenda, one with UsuarioEhDoPublicoAlvo 0 and one
            // with 1, become one row with 1. Rows that also differ in UsuarioInscrito or
            // Mandatorio stay separate.
            stringDeScript.AppendLine(
                @"
    insert into CalendarioGeralConsolidado (IdUsuario, IdCurso, idAula, IdTurma, IdAgenda, 
	    idIdioma, Tipo, Titulo, DataInicial, Vagas, TituloAula, DataFinal, DataCalendario, HorarioInicial, HorarioFinal, usuarioEhDoPublicoAlvo, usuarioInscrito, Mandatorio)
	Select  IdUsuario, IdCurso, IdAula, IdTurma, IdAgenda, IdIdioma, Tipo, Titulo, DataInicial, Vagas,
        TituloAula, DataFinal, DataCalendario, HorarioInicial, HorarioFinal, max(UsuarioEhDoPublicoAlvo), UsuarioInscrito, Mandatorio
        From @tempGeral 
        Group By IdUsuario, IdCurso, IdAula, IdTurma, IdAgenda, IdIdioma, Tipo, Titulo, DataInicial, Vagas,
        TituloAula, DataFinal, DataCalendario, HorarioInicial, HorarioFinal, UsuarioInscrito, Mandatorio
");

            return stringDeScript.ToString();
        }
    }
}
