/*
 * Writes the attribute changes carried by an audit event into the AtributoAfetado table with
 * SqlBulkCopy. The handler copies each DTO into AtributoAfetadoBulk, opens a connection and passes
 * both to RepositorioBulkCopy. GerenciadorDeDataTable reads the MapAttribute markers on that class
 * by reflection. It builds a DataTable whose columns follow the attribute order and fills one row
 * per object. The repository sends the rows in fixed-size chunks over the caller's open
 * connection. The table's columns must exist before rows are added, so ObtenhaDataTable runs once
 * before any AdicioneLinha call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using System.Data.SqlClient;
using System.Configuration;
using br.ixvanor.produto.core.eventos.Produtos.Auditoria;
using br.ixvanor.produto.core.dominio.Core.DTO;
using System.Data;
using System.Reflection;
using System.Globalization;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public class ConsumidorAuditoria : HandleMessageBase<AuditoriaEvento>
    {
        public ConsumidorAuditoria(IDbContext dbContext) : base(dbContext) { }
        /// <summary>
        /// Only AtributosAfetados is read from the event; every other field of the message is
        /// ignored here.
        /// </summary>
        protected override void Process(AuditoriaEvento message)
        {
            var listaAtributos = message.AtributosAfetados;            
            AdicionarAtributosAfetadosBulk(listaAtributos);            
        }

        public void AdicionarAtributosAfetadosBulk(List<AtributoAfetadoDTO> listaAtributos)
        {
            // The indexer returns null for a missing "default" entry, so the ConnectionString
            // access would throw before any connection is opened.
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["default"].ConnectionString;

            using (var connection = new SqlConnection(connectionString))
            {
                try
                {
                    connection.Open();

                    // The repository borrows the connection opened above and neither opens nor
                    // closes it, so the connection's lifetime stays with this using block.
                    var repositorioBulk = new RepositorioBulkCopy(connection);
                    // Copies each DTO field by field into the MapAttribute-annotated type that
                    // drives the column layout; an empty source list gives an empty list, and
                    // nothing is written.
                    var atributosAfetadoBulk = listaAtributos.Select(c => new AtributoAfetadoBulk()
                    {
                        NomeDoAtributo = c.NomeDoAtributo,
                        Valor = c.Valor,
                        IdRegistro = c.IdRegistro,
                        IdUsuarioLogado = c.IdUsuarioLogado,
                        Funcionalidade = c.Funcionalidade,
                        OperacaoTipo = c.OperacaoTipo,
                        DataCadastro = c.DataCadastro,
                        MesAno = c.MesAno
                    }).ToList();

                    // The 1000 sets how many buffered rows trigger a write to the server, not the
                    // SqlBulkCopy batch size.
                    repositorioBulk.InsereOsDadosUtilizandoSqlBulkCopy(atributosAfetadoBulk, "AtributoAfetado", 1000);
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Marks a property as a bulk-copy column, giving its destination name, its position among
        /// the columns and whether it accepts DBNull.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
        public class MapAttribute : Attribute
        {
            #region Construtores

            public MapAttribute(string nomeDaColuna, int ordemCriacaoColunaDoBanco, bool permiteNulo)
            {
                this.NomeDaColuna = nomeDaColuna;
                this.OrdemCriacaoColunaDoBanco = ordemCriacaoColunaDoBanco;
                this.PermiteNulo = permiteNulo;
            }

            #endregion

            #region Propriedades

            public string NomeDaColuna { get; private set; }

            public bool PermiteNulo { get; private set; }

            public int OrdemCriacaoColunaDoBanco { get; private set; }

            #endregion
        }

        public class RepositorioBulkCopy
        {
            private SqlConnection _conexao;

            public RepositorioBulkCopy(SqlConnection conexao)
            {
                this._conexao = conexao;
            }
            public void InsereOsDadosUtilizandoSqlBulkCopy<T>(List<T> listaDeObjetos, string tabelaBD, int chaveBancoQtde)
                                                where T : class
            {
                // One manager per call, so column definitions from a previous call or another type
                // never leak into this table.
                var gerenciadorDeDataTable = new GerenciadorDeDataTable<T>();

                using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(this._conexao))
                {
                    // SqlBulkCopy maps columns by ordinal when no ColumnMappings are set, so this
                    // table's column order (from OrdemCriacaoColunaDoBanco) must match the
                    // destination table.
                    var dt = gerenciadorDeDataTable.ObtenhaDataTable();
                    sqlBulkCopy.DestinationTableName = tabelaBD;
                    // A timeout of 0 places no time limit on each WriteToServer call.
                    sqlBulkCopy.BulkCopyTimeout = 0;
                    // With chunks of chaveBancoQtde rows (1000 from the handler), each
                    // WriteToServer stays under this size and goes out as a single batch.
                    sqlBulkCopy.BatchSize = 50000;

                    int count = 1;
                    int totalLinhas = listaDeObjetos.Count;
                    foreach (var item in listaDeObjetos)
                    {
                        gerenciadorDeDataTable.AdicioneLinha(item);
                        // Flushes when the buffer reaches the chunk size or the last item is
                        // added. For 2500 items and chunks of 1000, writes happen after items
                        // 1000, 2000 and 2500, the last one carrying 500 rows.
                        if (dt.Rows.Count == chaveBancoQtde || count == totalLinhas)
                        {
                            sqlBulkCopy.WriteToServer(dt);
                            // Clearing after each write keeps the next chunk from sending rows
                            // that were already copied.
                            dt.Rows.Clear();
                        }
                        count++;
                    }
                }
            }
        }

        public class GerenciadorDeDataTable<T> where T : class
        {
            private DataTable _tabela;
            /// <summary>
            /// This holds a deferred LINQ query, so each foreach over it repeats the reflection,
            /// filtering and sorting.
            /// </summary>
            private IEnumerable<PropertyInfo> _propriedades;

            #region Construtores

            public GerenciadorDeDataTable()
            {
                this._tabela = new DataTable();
                this._tabela.Locale = CultureInfo.InvariantCulture;
                this.CarreguePropriedades();
            }

            #endregion

            #region Métodos Públicos

            /// <summary>
            /// Adds columns to the shared table, so call it once per instance; a second call would
            /// try to add the same column names again.
            /// </summary>
            public DataTable ObtenhaDataTable()
            {
                foreach (var propriedade in this._propriedades)
                {
                    var mapAtributo = this.ObtenhaAtributoDeMapeamento(propriedade);
                    if (!string.IsNullOrWhiteSpace(mapAtributo.NomeDaColuna))
                    {
                        this.AdicioneColuna(propriedade.PropertyType, mapAtributo.NomeDaColuna, mapAtributo.PermiteNulo);
                    }
                    else
                    {
                        // When the attribute gives no column name, the property name is used and
                        // the column is created with the default string type and no nullability
                        // setting.
                        this._tabela.Columns.Add(propriedade.Name);
                    }
                }
                return this._tabela;
            }

            public void AdicioneLinha(T objeto)
            {
                var row = this._tabela.NewRow();
                foreach (var propriedade in this._propriedades)
                {
                    var atributo = this.ObtenhaAtributoDeMapeamento(propriedade);
                    var valor = propriedade.GetValue(objeto, null);
                    // DateTime.MinValue is treated as "no date" and sent as DBNull.
                    if (valor is DateTime && ((DateTime)valor) == DateTime.MinValue)
                    {
                        valor = DBNull.Value;
                    }
                    // On columns marked as nullable, an int of -1 means "no value" and becomes
                    // DBNull; on other columns -1 is written as is.
                    if (atributo.PermiteNulo && valor is int && ((int)valor) == -1)
                    {
                        valor = DBNull.Value;
                    }
                    row[atributo.NomeDaColuna] = valor;
                }
                this._tabela.Rows.Add(row);
                // Marks the new row Unchanged right away, so the table never holds pending Added
                // rows.
                this._tabela.AcceptChanges();
            }

            #endregion

            #region Métodos Privados

            private void CarreguePropriedades()
            {
                // Only properties carrying MapAttribute become columns and row values, sorted by
                // OrdemCriacaoColunaDoBanco.
                this._propriedades = typeof(T).GetProperties()
                                                    .Where(p => this.ObtenhaAtributoDeMapeamento(p) != null)
                                                    .OrderBy(p => this.ObtenhaAtributoDeMapeamento(p).OrdemCriacaoColunaDoBanco);
            }

            private MapAttribute ObtenhaAtributoDeMapeamento(PropertyInfo propriedade)
            {
                // Searches inherited attributes too and returns null when the property has none,
                // which is how the filter above drops unannotated properties.
                return propriedade.GetCustomAttributes(typeof(MapAttribute), true).FirstOrDefault() as MapAttribute;
            }

            private void AdicioneColuna(Type tipoColuna, string nomeColuna, bool permiteNulo)
            {
                var c = new DataColumn(nomeColuna, tipoColuna);
                c.AllowDBNull = permiteNulo;
                this._tabela.Columns.Add(c);
            }

            #endregion
        }

        /// <summary>
        /// The ordinals 1 to 8 set the column order sent to the AtributoAfetado table; Valor is the
        /// only column marked as nullable.
        /// </summary>
        public class AtributoAfetadoBulk
        {
            [MapAttribute("IdRegistro", 1, false)]
            public int IdRegistro { get; set; }

            [MapAttribute("IdUsuarioLogado", 2, false)]
            public int IdUsuarioLogado { get; set; }

            [MapAttribute("NomeDoAtributo", 3, false)]
            public string NomeDoAtributo { get; set; }

            [MapAttribute("Valor", 4, true)]
            public string Valor { get; set; }

            [MapAttribute("Funcionalidade", 5, false)]
            public string Funcionalidade { get; set; }

            [MapAttribute("OperacaoTipo", 6, false)]
            public string OperacaoTipo { get; set; }

            [MapAttribute("DataCadastro", 7, false)]
            public DateTime DataCadastro { get; set; }

            [MapAttribute("MesAno", 8, false)]
            public string MesAno { get; set; }
        }
    }
}
