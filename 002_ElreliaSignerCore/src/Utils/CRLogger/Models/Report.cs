using System;
using System.ComponentModel;

namespace Elrelia.Signer.Core.Utils.CRLogger.Models
{

    /// <summary>
    /// Clase modelo que define la estructura de un Report (que puede contener un Log)
    /// </summary>
    public class Report
    {

        /// <summary>
        /// Identificador del Reporte.
        /// </summary>
        public int ReportID { get; set; } = 0;

        /// <summary>
        /// Nivel de Criticidad del reporte.
        /// </summary>
        [DisplayName("Level")]
        public int LogLevel { get; set; } = 0;

        /// <summary>
        /// Contenido principal del reporte.
        /// </summary>
        [DisplayName("Message")]
        public string Contents { get; set; } = "";

        /// <summary>
        /// Detalle adional que acompaña al contenido principal.
        /// </summary>
        [DisplayName("Details")]
        public string Details { get; set; } = "";

        /// <summary>
        /// Fecha en que se generó el reporte.
        /// </summary>
        [DisplayName("Report Time")]
        public DateTime ReportTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Indica si el reporte es un encabezado.
        /// </summary>
        [DisplayName("Header")]
        public bool IsHeader { get; set; } = false;

        /// <summary>
        /// Identificcador del Nodo al que pertenece.
        /// </summary>
        [DisplayName("Node ID")]
        public string NodeID { get; set; } = "";

        /// <summary>
        /// Referencia al nodo con el cuál viene relacionado.
        /// </summary>
        [NonSerialized]
        public LogNode nodeRef = null;

    }

}
