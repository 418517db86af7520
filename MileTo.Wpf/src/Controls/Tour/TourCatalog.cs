/*
 * Holds every guided tour of the application as a fixed, ordered list of steps. Each tour is a
 * static readonly TourDefinition with an id, a title and an ordered array of TourStep values. A
 * step names the element to highlight, a side for the bubble and the Spanish text to show. Some
 * steps also carry an OnBeforeShow action that puts the view into the right state first: it
 * selects a tab or section, opens or closes a drawer, or picks a row. Some also carry a
 * TargetSelector that picks a fallback element when the named one is hidden or not yet built. The
 * private helpers at the end walk the WPF visual tree from the root element these delegates
 * receive, to find view models, a TabControl or a dashboard card.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MileTo.Wpf.Features.CubicacionSc;
using MileTo.Wpf.Features.Costo;
using MileTo.Wpf.Features.Project;
using MileTo.Wpf.Features.Cubicacion;
using MileTo.Wpf.Features.Itemizado;
using MileTo.Wpf.Features.Versions;

namespace MileTo.Wpf.Controls.Tour;

/// <summary>
/// Catálogo de recorridos guiados predefinidos (Tours).
/// </summary>
public static class TourCatalog
{
    /// <summary>
    /// Tour over the travel-expenses dialog, ten steps under id "viaticos_dialog". Steps 1 and 2
    /// have no OnBeforeShow, so they appear on whatever tab is already selected. Steps 3 to 10 each
    /// switch the dialog's tab before showing: "pasajes" for 3–4, "alim" for 5, "arriendo" for 6–8
    /// and "resumen" for 9–10. Each switch is checked against the DataContext of the root element
    /// itself, with no search of child elements. If that DataContext is not a
    /// ViaticosProfesionalViewModel, the tab stays as it is and the step is still shown.
    /// </summary>
    public static readonly TourDefinition ViaticosTour = new()
    {
        TourId = "viaticos_dialog",
        Title = "Guía Profesional: Cómo Presupuestar Viáticos y Traslados",
        Steps =
        [
            new TourStep
            {
                // The Id values within this tour are all different, and TargetElementName is the
                // x:Name of the element the step points at. Category, Title, Description and
                // Callout are display text only; the code never reads them to decide anything.
                // Placement.Right puts the bubble to the right of the target.
                Id = "dotacion",
                TargetElementName = "PanelDotacion",
                Category = "Dotación & Residencia",
                Title = "Paso 1: Dotación Total vs Mano de Obra Local",
                Description = "En 'Dot. Directa Promedio' anota la dotación directa promedio que requiere la obra (ej. 32 obreros). En 'Con Viático' anota ÚNICAMENTE a los maestros especialistas de confianza que trasladas desde tu ciudad base (ej. 8 maestros de Santiago).",
                Callout = "Regla de Oro en Licitaciones: La app clasifica a los 24 trabajadores restantes como mano de obra local con $0 en viáticos. Si les asignaras viáticos a trabajadores locales, inflarías el presupuesto en más de $180.000.000 y perderías la licitación por sobreprecio.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "parametros",
                TargetElementName = "PanelParametros",
                Category = "Parámetros de Obra",
                Title = "Paso 2: Meses de Faena, Días Hábiles y Curva de Presencia",
                Description = "Define los meses de faena (ej. 12 meses) y los días hábiles promedio por mes (estándar chileno: 20 días laborales, lunes a viernes). El 'Factor de Presencia (%)' pondera la dotación real en terreno durante las etapas de inicio y entrega.",
                Callout = "Curva S de Dotación: En faenas de 12 meses, el personal pico no está el 100% del tiempo. Ajustar la presencia al 70%-80% refleja la realidad de faena y evita que el cliente rechace tu presupuesto por cobros fantasma.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "pasajes_directa",
                TargetElementName = "SeccionPasajesDirecta",
                Category = "Pestaña 1 · Pasajes",
                Title = "Paso 3: Pasajes de Avión / Bus y Modalidad por Turnos",
                Description = "Si la obra es en otra región (ej. Santiago a Puerto Montt), activa 'Viajes por turnos'. Configura 2 viajes ida-vuelta al mes por persona (turnos de 10x4 o 15x15) con la tarifa de pasaje aéreo comercial ($95.000 tramo).",
                Callout = "Equipaje Técnico en Avión: La tarifa comercial de pasajes debe considerar maleta de bodega (23 kg) para trasladar ropa ignífuga, zapatos de seguridad y maletines de herramientas certificados.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root =>
                {
                    // Switches to the "pasajes" tab so the section named SeccionPasajesDirecta is
                    // on screen before it is highlighted. The command is executed directly,
                    // without a CanExecute check, with the string key as its parameter. The type
                    // pattern skips the call when the root's DataContext is a different view model
                    // or is null.
                    if (root.DataContext is ViaticosProfesionalViewModel vm)
                        vm.SelectTabCommand.Execute("pasajes");
                }
            },
            new TourStep
            {
                Id = "pasajes_indirecta",
                TargetElementName = "SeccionPasajesIndirecta",
                Category = "Pestaña 1 · Pasajes",
                Title = "Paso 4: Transfer Aeropuerto y Movilización de Supervisión",
                Description = "La casilla 'Transfer aeropuerto El Tepual ⇄ faena' cubre la van o minibús desde el terminal aéreo hasta la obra ($10.000/persona por tramo). En 'Movilización Indirecta' presupuestas la camioneta 4x4 o viático de supervisión en terreno.",
                Callout = "Normativa de Seguridad: Según los estándares de prevención de riesgos, el personal foráneo recién aterrizado debe ser trasladado por servicios autorizados, nunca en locomoción pública informal.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root =>
                {
                    // Selects the same "pasajes" tab again. Each step therefore prepares its own
                    // view and does not rely on step 3 having run just before it. The
                    // indirect-transport section is on that same tab.
                    if (root.DataContext is ViaticosProfesionalViewModel vm)
                        vm.SelectTabCommand.Execute("pasajes");
                }
            },
            new TourStep
            {
                Id = "alimentacion",
                TargetElementName = "SeccionAlimentacion",
                Category = "Pestaña 2 · Alimentación",
                Title = "Paso 5: Alimentación Completa en Faena y Provisión Casino",
                Description = "Cuando el trabajador pernocta lejos de su hogar, debes garantizar las tres comidas: Desayuno ($3.500), Almuerzo ($8.000) y Cena ($6.000) = $17.500/día total por cada maestro y supervisor foráneo.",
                Callout = "¿Qué es '¿La empresa provee alimentación?'?: Si la constructora mandante dispone de casino en faena, activas esta casilla. El viático en dinero pasará automáticamente a $0 para no cobrar dos veces por la misma comida.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root =>
                {
                    // The key passed here is "alim", not the longer word shown in Category. It
                    // must match a key that SelectTabCommand understands, so renaming a tab key in
                    // the view model means changing this string too.
                    if (root.DataContext is ViaticosProfesionalViewModel vm)
                        vm.SelectTabCommand.Execute("alim");
                }
            },
            new TourStep
            {
                Id = "arriendo_casas",
                TargetElementName = "SeccionArriendoCasas",
                Category = "Pestaña 3 · Arriendo",
                Title = "Paso 6: ¿Por qué Incluir Arriendo y Casas de Cuadrilla?",
                Description = "Pagar hotel diario durante 1 año sería inviable ($45.000/noche = $108 millones). La práctica estándar es arrendar casas amobladas de cuadrilla para los maestros trasladados a $650.000/mes por inmueble.",
                Callout = "Estándar Sanitario Digno: Se presupuestan 4 maestros por casa (2 dormitorios con camarotes o camas individuales) con baño y cocina equipada. Para 8 maestros se arriendan exactamente 2 casas de cuadrilla.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root =>
                {
                    // First of three steps that need the "arriendo" tab. Step 6 points at the
                    // crew-housing section, which sits on that tab.
                    if (root.DataContext is ViaticosProfesionalViewModel vm)
                        vm.SelectTabCommand.Execute("arriendo");
                }
            },
            new TourStep
            {
                Id = "arriendo_servicios",
                TargetElementName = "SeccionHabitabilidadServicios",
                Category = "Pestaña 3 · Arriendo",
                Title = "Paso 7: Depto Supervisión y Servicios Básicos (Luz/Agua/Gas/Wifi)",
                Description = "Los ingenieros y jefes de faena requieren un departamento independiente ($550.000/mes) para descanso y oficina técnica. La casilla 'Servicios básicos' presupuesta $100.000/mes por inmueble para luz, agua, gas y wifi.",
                Callout = "¿Por qué incluir Wifi?: Sin internet de alta velocidad en la residencia técnica, los supervisores no pueden emitir planos as-built, ingresar protocolos SEC ni enviar reportes diarios de avance a la oficina central.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root =>
                {
                    // Repeats the "arriendo" selection for the services section. Without it, the
                    // step could be shown over a different tab if it is reached in some other
                    // order.
                    if (root.DataContext is ViaticosProfesionalViewModel vm)
                        vm.SelectTabCommand.Execute("arriendo");
                }
            },
            new TourStep
            {
                Id = "incidentales",
                TargetElementName = "SeccionIncidentales",
                Category = "Pestaña 3 · Arriendo",
                Title = "Paso 8: ¿Qué es el Porcentaje de Incidentales (Imprevistos)?",
                Description = "Es un fondo de contingencia (3% al 5%) calculado sobre el total de pasajes y estadía. Protege al contratista contra gastos forzados inevitables en faenas remotas.",
                Callout = "¿Qué cubre este 5%?: Vuelos cancelados por niebla en aeropuertos del sur, sobrepeso imprevisto de herramientas en counters, traslados médicos de emergencia en faena y pasajes urgentes por emergencias familiares del personal.",
                Placement = TourPlacement.Top,
                OnBeforeShow = root =>
                {
                    // The incidentals section is also on the "arriendo" tab. Placement.Top puts
                    // the bubble above it rather than below, unlike the two steps before.
                    if (root.DataContext is ViaticosProfesionalViewModel vm)
                        vm.SelectTabCommand.Execute("arriendo");
                }
            },
            new TourStep
            {
                Id = "resumen_tabla",
                TargetElementName = "GridResumenTabla",
                Category = "Pestaña 4 · Resumen GO",
                Title = "Paso 9: Auditoría Desglosada y Fila 'Local ($0)'",
                Description = "Revisa la tabla completa a pantalla completa. Cada partida muestra cantidad exacta, unidad de medida (viaje, día, mes) y precio unitario. Observa la fila informativa 'Local ($0)' que certifica que los locales están excluidos de viáticos.",
                Callout = "Transparencia Total ante Clientes: Los auditores de la constructora revisarán esta tabla. Demostrar que no estás cobrando viático por trabajadores locales valida la seriedad de tu empresa y asegura la adjudicación.",
                Placement = TourPlacement.Center,
                OnBeforeShow = root =>
                {
                    // Selects "resumen" so the summary grid is visible. Placement.Center is used
                    // here because the target is a whole table rather than a single control.
                    if (root.DataContext is ViaticosProfesionalViewModel vm)
                        vm.SelectTabCommand.Execute("resumen");
                }
            },
            new TourStep
            {
                Id = "aplicar_go",
                TargetElementName = "BtnAplicarGo",
                Category = "Pestaña 4 · Cierre",
                Title = "Paso 10: Inyección al Presupuesto de Obra (GO 3.3)",
                Description = "Al pulsar 'Aplicar a GO 3.3', el total calculado ($91.980.000 / 2.298,75 UF) se transfiere directamente a la partida 3.3 de Gastos Operacionales en QubiCost, con trazabilidad persistente en el archivo .qce.",
                Callout = "Cierre Profesional: El costo de viáticos queda protegido de digitaciones erróneas y forma parte del costo oficial de tu licitación eléctrica.",
                Placement = TourPlacement.Top,
                OnBeforeShow = root =>
                {
                    // Last step of this tour. It keeps the "resumen" tab selected so the apply
                    // button named BtnAplicarGo is on screen when it is highlighted.
                    if (root.DataContext is ViaticosProfesionalViewModel vm)
                        vm.SelectTabCommand.Execute("resumen");
                }
            }
        ]
    };

    /// <summary>
    /// Tour over the project sheet, id "project_view", ten steps. Every step sets the view model's
    /// SelectedSection by plain string assignment before showing. Steps 1–7 and step 10 use
    /// "proyectofinanzas", step 8 uses "alcance" and step 9 uses "equipo". The assignments only
    /// take effect when the root's own DataContext is a ProjectViewModel.
    /// </summary>
    public static readonly TourDefinition ProjectTour = new()
    {
        TourId = "project_view",
        Title = "Guía Profesional: Ficha Ejecutiva, Finanzas y Parámetros del Proyecto",
        Steps =
        [
            new TourStep
            {
                // The first step highlights the header block named HeaderIdentityBlock, with the
                // bubble below it. Its OnBeforeShow moves to the finance section, so the tour
                // starts there even if another section was open.
                Id = "proj_identidad",
                TargetElementName = "HeaderIdentityBlock",
                Category = "Ficha Ejecutiva",
                Title = "Paso 1: Identidad del Proyecto, Mandante y Código de Licitación",
                Description = "Define el nombre oficial del proyecto (ej. 'Edificio Las Araucarias - 22 Pisos'), el mandante (constructora o inmobiliaria) y la fecha de estudio. Este encabezado se imprime en la portada oficial de todas las cartas de oferta, fichas técnicas y presupuestos generados en PDF.",
                Callout = "Trazabilidad de Licitación: Mantener el código interno de licitación sincronizado con el portal o bases administrativas evita confusiones formales en la apertura de propuestas.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root =>
                {
                    // Assigning the section name directly, rather than executing a command, relies
                    // on the SelectedSection property setter to switch what is shown. The string
                    // has to match the key the view uses for that section.
                    if (root.DataContext is ProjectViewModel vm)
                        vm.SelectedSection = "proyectofinanzas";
                }
            },
            new TourStep
            {
                Id = "proj_cockpit",
                TargetElementName = "CockpitFinancieroBorder",
                Category = "Parámetros Financieros",
                Title = "Paso 2: Cockpit Financiero y Ratios Clave de Rentabilidad",
                Description = "Este panel sintetiza en vivo la salud económica de la propuesta: Factor Markup global, Paridad oficial de la UF para la licitación, Superficie total construida (m²) y el estado del ciclo de vida del presupuesto (Borrador, En Revisión, Aprobado, Adjudicado).",
                Callout = "Métrica de Adjudicación: El ratio UF/m² te permite comparar de inmediato la obra contra presupuestos históricos similares y detectar anomalías antes de enviar la oferta al cliente.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root =>
                {
                    // Same section as step 1. The cockpit border sits in the finance section, so
                    // reassigning the value keeps the step correct when it is reached out of
                    // order.
                    if (root.DataContext is ProjectViewModel vm)
                        vm.SelectedSection = "proyectofinanzas";
                }
            },
            new TourStep
            {
                Id = "proj_markup",
                TargetElementName = "PanelMarkupKpi",
                Category = "Margen Comercial",
                Title = "Paso 3: Factor Markup (Venta / Costo Directo)",
                Description = "El Factor Markup es el multiplicador comercial que transforma el costo directo neto de materiales y mano de obra en el precio final de venta. Se calcula considerando Gastos Generales (GG%), Utilidad esperada (%) e Imprevistos o Retenciones de obra.",
                Callout = "Fórmula de Markup: Un markup de 1.35 significa que por cada $1.000 de costo directo neto, tu empresa cobra $1.350 al mandante para absorber gastos operacionales y asegurar un 12-15% de utilidad líquida.",
                Placement = TourPlacement.Right,
                OnBeforeShow = root =>
                {
                    // Again selects "proyectofinanzas". The markup panel is shown with
                    // Placement.Right, the first step of this tour that does not sit below its
                    // target.
                    if (root.DataContext is ProjectViewModel vm)
                        vm.SelectedSection = "proyectofinanzas";
                }
            },
            new TourStep
            {
                Id = "proj_uf",
                TargetElementName = "PanelParidadUf",
                Category = "Moneda & Paridad",
                Title = "Paso 4: Paridad Oficial de la Unidad de Fomento (UF)",
                Description = "Especifica el valor de la UF a la fecha de cierre de la licitación (ej. $38.500 CLP). Todas las conversiones entre CLP y UF en el itemizado, cubicación y cartas contractuales se rigen por este valor único de proyecto.",
                Callout = "Protección ante Inflación: En contratos a suma alzada pactados en UF, la paridad congelada en la ficha protege el margen de rentabilidad contra variaciones del IPC durante los meses de faena.",
                Placement = TourPlacement.Right,
                OnBeforeShow = root =>
                {
                    // The UF parity panel is in the same finance section, so the same key is
                    // written once more.
                    if (root.DataContext is ProjectViewModel vm)
                        vm.SelectedSection = "proyectofinanzas";
                }
            },
            new TourStep
            {
                Id = "proj_superficie",
                TargetElementName = "PanelSuperficie",
                Category = "Métricas de Obra",
                Title = "Paso 5: Superficie Total Construida (m²)",
                Description = "Registra los metros cuadrados totales del proyecto (interiores, subterráneos y áreas comunes). Este valor alimenta los ratios de densidad eléctrica (W/m² y UF/m²) utilizados por inmobiliarias y fondos de inversión para validar ofertas.",
                Callout = "Ratio Referencial Chileno: En edificación habitacional en altura, una instalación eléctrica estándar oscila entre 0,85 y 1,30 UF/m² construido (sin considerar grupo electrógeno de emergencia).",
                Placement = TourPlacement.Left,
                OnBeforeShow = root =>
                {
                    // Keeps the finance section for the surface panel. The bubble goes to the left
                    // of the target here.
                    if (root.DataContext is ProjectViewModel vm)
                        vm.SelectedSection = "proyectofinanzas";
                }
            },
            new TourStep
            {
                Id = "proj_estado",
                TargetElementName = "PanelEstadoPresupuesto",
                Category = "Control y Auditoría",
                Title = "Paso 6: Estado del Presupuesto y Congelamiento",
                Description = "Controla el flujo de trabajo: 'Borrador' permite edición libre de partidas; 'En Revisión' bloquea ediciones menores para auditoría; 'Aprobado' valida la oferta final; y 'Adjudicado' congela la Línea Base Contractual para control de obra.",
                Callout = "Regla de Buenas Prácticas: Nunca envíes una oferta a licitación en estado 'Borrador'. Pasar a 'Aprobado' ejecuta las validaciones automáticas de consistencia y precios unitarios.",
                Placement = TourPlacement.Left,
                OnBeforeShow = root =>
                {
                    // The budget-state panel is part of the finance section too, and the value is
                    // set again for it.
                    if (root.DataContext is ProjectViewModel vm)
                        vm.SelectedSection = "proyectofinanzas";
                }
            },
            new TourStep
            {
                Id = "proj_datos_grales",
                TargetElementName = "PanelDatosGenerales",
                Category = "Datos del Contrato",
                Title = "Paso 7: Mandante, RUT, Ubicación y Plazos de Faena",
                Description = "Completa la información del mandante, dirección de la obra (comuna y región) y el plazo previsto de ejecución en meses. Estos campos se incorporan automáticamente en la carátula del presupuesto y en el formulario de Declaración TE1 ante la SEC.",
                Callout = "Validez Normativa SEC: La comuna y región determinan las exigencias climáticas y mecánicas bajo el Pliego Técnico Normativo RIC N°01 (empalmes) y RIC N°02 (alimentadores).",
                Placement = TourPlacement.Top,
                OnBeforeShow = root =>
                {
                    // Selects the finance section for the general-data panel. Placement.Top is
                    // chosen for this one, with the bubble above the panel.
                    if (root.DataContext is ProjectViewModel vm)
                        vm.SelectedSection = "proyectofinanzas";
                }
            },
            new TourStep
            {
                Id = "proj_alcance",
                TargetElementName = "RailBtnAlcance",
                Category = "Pestaña Alcance",
                Title = "Paso 8: Alcance Técnico, Tensión de Servicio y Potencia Empalme",
                Description = "En la sección Alcance defines el tipo de obra (Habitacional, Comercial, Industrial, Hospitalario), nivel de tensión (Baja Tensión 380V/220V o Media Tensión 12-23 kV) y la capacidad del empalme eléctrico en kVA.",
                Callout = "Exclusiones Claras: Registrar aquí si el empalme provisorio de faena o la tramitación ante la distribuidora (Enel, CGE, Chilquinta) forman parte de tu contrato o son cargo del mandante.",
                Placement = TourPlacement.Right,
                OnBeforeShow = root =>
                {
                    // Switches to the "alcance" section. The target here is the rail button
                    // RailBtnAlcance rather than content inside the section, so the button stays
                    // the highlighted element while the section behind it changes.
                    if (root.DataContext is ProjectViewModel vm)
                        vm.SelectedSection = "alcance";
                }
            },
            new TourStep
            {
                Id = "proj_equipo",
                TargetElementName = "RailBtnEquipo",
                Category = "Pestaña Equipo",
                Title = "Paso 9: Estimador Responsable e Instalador Autorizado SEC",
                Description = "Asigna el Estimador Líder a cargo del presupuesto y el Profesional Responsable SEC (Licencia Clase A, B o C). Esto garantiza trazabilidad interna y certifica quién firmará los planos as-built y protocolos TE1.",
                Callout = "Responsabilidad Civil y Legal: Las instalaciones eléctricas bajo el Reglamento de Seguridad de las Instalaciones de Consumo de Energía Eléctrica (DS N°8) exigen firma de instalador autorizado vigente.",
                Placement = TourPlacement.Right,
                OnBeforeShow = root =>
                {
                    // Switches to the "equipo" section and highlights its rail button, following
                    // the same pattern as step 8.
                    if (root.DataContext is ProjectViewModel vm)
                        vm.SelectedSection = "equipo";
                }
            },
            new TourStep
            {
                Id = "proj_guardar",
                TargetElementName = "BtnGuardarProyecto",
                Category = "Guardado & Ficha",
                Title = "Paso 10: Guardar Cambios y Generar Ficha Ejecutiva PDF",
                Description = "Al pulsar 'Aplicar cambios' se actualizan los parámetros en el archivo .qce. El botón 'Generar ficha PDF' produce un documento ejecutivo listo para presentar a la gerencia técnica o directorio de tu empresa.",
                Callout = "Cierre Profesional: Con los parámetros financieros definidos, el proyecto está listo para pasar al Itemizado (WBS) y a la Cubicación detallada.",
                Placement = TourPlacement.Left,
                OnBeforeShow = root =>
                {
                    // Steps 8 and 9 moved the view away from the finance section. This assignment
                    // goes back to "proyectofinanzas" so the save button named BtnGuardarProyecto
                    // is highlighted on the section it belongs to.
                    if (root.DataContext is ProjectViewModel vm)
                        vm.SelectedSection = "proyectofinanzas";
                }
            }
        ]
    };

    /// <summary>
    /// Tour over the itemization grid, id "itemizado_view", ten steps. Only the last step has an
    /// OnBeforeShow; every other step expects its target to be on screen already. Steps 1 and 10
    /// both name BtnMetricasKpi, so the same button is highlighted twice with different text.
    /// </summary>
    public static readonly TourDefinition ItemizadoTour = new()
    {
        TourId = "itemizado_view",
        Title = "Guía Profesional: Gestión del Itemizado (WBS) y Precios de Venta",
        Steps =
        [
            new TourStep
            {
                // Step 1 highlights BtnMetricasKpi without expanding anything. It relies on that
                // button being visible whether the KPI bar is expanded or collapsed.
                Id = "item_totales",
                TargetElementName = "BtnMetricasKpi",
                Category = "Cockpit Financiero",
                Title = "Paso 1: Totales de Oferta en Vivo (UF y CLP)",
                Description = "Monitorea en tiempo real el valor total de la propuesta económica tanto en UF como en su equivalente en Pesos Chilenos ($ CLP), calculado automáticamente con la paridad oficial del proyecto.",
                Callout = "Actualización Continua: Cada modificación de cantidades o precios en la grilla actualiza este cockpit al instante, garantizando que siempre conozcas el valor exacto a ofertar.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "item_perspectiva",
                TargetElementName = "PanelPerspectivaComercial",
                Category = "Análisis de Márgenes",
                Title = "Paso 2: Alternar Perspectiva [ Venta | Costo Directo ]",
                Description = "Cambia la vista para auditar tus números: 'Venta' muestra los precios finales que verá el mandante (con factor de recargo comercial); 'Costo Directo' muestra el costo neto de insumos y mano de obra para compra en terreno.",
                Callout = "Auditoría de Costo Real: Cambiar a 'Costo Directo' te permite verificar rápidamente si tus costos netos están dentro de los márgenes previstos de abastecimiento antes de licitar.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "item_moneda",
                TargetElementName = "PanelSelectorMoneda",
                Category = "Monedas de Presentación",
                Title = "Paso 3: Selector de Moneda de Licitación (UF / CLP / USD / EUR)",
                Description = "Adapta la presentación de las partidas al requerimiento de las bases del mandante: UF para proyectos inmobiliarios a largo plazo, CLP para compras públicas o industriales, o USD para equipamiento importado (ej. celdas MT, transformadores).",
                Callout = "Flexibilidad Contractual: El cambio de moneda es visual y dinámico; el archivo .qce preserva los costos base en moneda canónica sin alterar los cálculos de fondo.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "item_add_partida",
                TargetElementName = "BtnAddPartida",
                Category = "Estructura WBS",
                Title = "Paso 4: Creación de Capítulos y Partidas WBS (Tecla Ins)",
                Description = "Estructura el presupuesto jerárquicamente. '+ Capítulo' crea títulos principales (ej. '1.0 EMPALME Y ALIMENTADORES', '2.0 TABLEROS ELÉCTRICOS'). '+ Partida' (o tecla Ins) agrega una partida valorizable con cantidad y unidad de medida.",
                Callout = "Regla WBS Eléctrica: Una buena estructura desglosa la obra por sistemas (Fuerza, Iluminación, Corrientes Débiles, Malla Puesta a Tierra, Grupos Electrógenos) para facilitar el control de avance en faena.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "item_importar",
                TargetElementName = "BtnImportarMenu",
                Category = "Carga Masiva",
                Title = "Paso 5: Importar Excel (.xlsx), Pegar Filas y Plantillas RIC",
                Description = "No pierdas tiempo digitando partidas a mano. Puedes importar una planilla Excel del cliente, pegar filas directamente desde el portapapeles (Ctrl+V) o cargar plantillas predefinidas según normativa chilena (Edificio en Altura, Galpón Industrial, Planta Solar, Retail).",
                Callout = "Productividad en Licitaciones: Pegar una tabla de 200 partidas desde Excel toma solo 3 segundos con reconocimiento inteligente de columnas (Ítem, Descripción, Cantidad, Unidad).",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "item_filtros",
                TargetElementName = "PanelFiltrosEstado",
                Category = "Filtros de Control",
                Title = "Paso 6: Control de Avance: [ Todas | Listas | Pendientes ]",
                Description = "Este segmented control clasifica las partidas de inmediato: 'Listas' (🟢) son las que ya tienen cubicación y precio unitario asignado; 'Pendientes' (🟡) son las que aún tienen cantidad cero o precio pendiente de cotizar.",
                Callout = "Filtro Cero Errores: Antes de cerrar una licitación, filtra siempre por 'Pendientes'. Si la lista está vacía, tienes la certeza técnica de que no dejaste ninguna partida sin costear.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "item_buscador",
                TargetElementName = "PanelBuscadorItemizado",
                Category = "Búsqueda y Navegación",
                Title = "Paso 7: Buscador Rápido (Ctrl+F) y Breadcrumb WBS",
                Description = "Localiza cualquier partida por código de ítem o palabras clave en la descripción. La barra de migas de pan (breadcrumb) superior te indica en todo momento el capítulo al que pertenece la partida seleccionada.",
                Callout = "Navegación Eficiente: En proyectos con más de 300 partidas, el atajo Ctrl+F te lleva instantáneamente a la partida sin necesidad de desplazarte por toda la grilla.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "item_grid",
                TargetElementName = "ItemGrid",
                Category = "Grilla de Edición",
                Title = "Paso 8: Grilla Interactiva: Código, Unidad, Cantidad y P.U.",
                Description = "Edita directamente las celdas de la grilla. Modifica descripciones, selecciona unidades reglamentarias (m, c/u, gl, tramo, global) y ajusta precios unitarios. Los subtotales de cada capítulo se suman automáticamente en tiempo real.",
                Callout = "Unidades Normalizadas: Usa siempre unidades estándar de construcción eléctrica (m para canalizaciones y cables, un para artefactos, gl para trámites SEC) para evitar discrepancias contractuales.",
                Placement = TourPlacement.Center
            },
            new TourStep
            {
                Id = "item_breadcrumb",
                TargetElementName = "PanelBreadcrumbWbs",
                Category = "Jerarquía & Navegación",
                Title = "Paso 9: Breadcrumb Jerárquico y Expandir / Contraer WBS",
                Description = "El breadcrumb contextual te muestra la ruta completa del capítulo activo. Usa los botones 'Expandir todo' (⊞) para revisar cada detalle o 'Contraer todo' (⊟) para obtener un resumen ejecutivo de subtotales por especialidad.",
                Callout = "Visión Macro: Contraer los capítulos te da una vista gerencial rápida del peso relativo de cada especialidad eléctrica en el total del contrato.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "item_metricas",
                TargetElementName = "BtnMetricasKpi",
                Category = "Métricas de Distribución",
                Title = "Paso 10: Barra Hero KPI: Distribución Materiales vs Mano de Obra",
                Description = "Despliega el panel de métricas ejecutivas para ver la proporción exacta entre Materiales y Mano de Obra, la salud de las partidas y los ratios de costo unitario por m².",
                Callout = "Proporción Típica Eléctrica: En obras habitacionales chilenas, el costo directo suele distribuirse en un 55%-65% Materiales y un 35%-45% Mano de Obra. Desviaciones extremas alertan sobre posibles errores de estimación.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root =>
                {
                    // Runs the toggle only when the hero KPI bar is collapsed.
                    // ToggleHeroKpiBarCommand flips the state, so running it on a bar that is
                    // already open would close it. With this guard, showing the step twice leaves
                    // the bar open both times.
                    if (root.DataContext is ItemizadoViewModel vm && !vm.IsHeroKpiBarExpanded)
                        vm.ToggleHeroKpiBarCommand.Execute(null);
                }
            }
        ]
    };

    /// <summary>
    /// Tour over the quantity take-off screen, id "cubicacion_view", ten steps. Steps 3–6 first
    /// leave the sector matrix mode when it is active, because their targets belong to the resource
    /// detail layout. Steps 5–6 also make sure a partida with take-off data is selected. Several
    /// steps supply a TargetSelector that falls back to another element when the first choice is
    /// hidden. The view model is found with FindVisualVm, which searches the whole visual tree
    /// below the root, not just the root's own DataContext.
    /// </summary>
    public static readonly TourDefinition CubicacionTour = new()
    {
        TourId = "cubicacion_view",
        Title = "Guía Profesional: Cubicación y Desglose de Recursos (APU)",
        Steps =
        [
            new TourStep
            {
                // Steps 1 and 2 have no hooks or selectors. The partida list and the code box are
                // expected to be on screen in any mode.
                Id = "cub_partidas",
                TargetElementName = "PartidasList",
                Category = "Partidas de Obra",
                Title = "Paso 1: Selector y Árbol Lateral de Partidas",
                Description = "Explora todas las partidas del presupuesto en el panel izquierdo. Los indicadores de color señalan el estado de cada una: verde para partidas cubicadas, amarillo para pendientes y gris para títulos o capítulos organizadores.",
                Callout = "Navegación Fluida: Haz clic en cualquier partida para cargar de inmediato su hoja de cubicación y recursos en el área central.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "cub_partida_activa",
                TargetElementName = "PartidaCodigoBox",
                Category = "Partida Seleccionada",
                Title = "Paso 2: Código WBS, Nombre y Estado de Valorización",
                Description = "Muestra el código de la partida (ej. '2.1.3') y su descripción técnica oficial. Si la partida carece de cantidad o unidad, una etiqueta de alerta te advertirá antes de emitir la oferta.",
                Callout = "Precisión Descriptiva: Asegúrate de que la descripción refleje las especificaciones técnicas (EETT) de la licitación (ej. 'Alimentador 3x10+1x6 mm2 en Tubería Conduit EMT 32 mm').",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "cub_cant_unidad",
                TargetElementName = "CantHeaderBox",
                Category = "Cantidad Acumulada",
                Title = "Paso 3: Unidad de Medida y Cantidad Total de la Partida",
                Description = "Esta casilla refleja la cantidad total resultante de la cubicación. Puede ingresarse manualmente o calcularse de forma automática sumando los tramos y mediciones de la grilla de recursos.",
                Callout = "Consistencia de Unidades: La unidad de la partida debe coincidir con el entregable del itemizado (ej. si la partida se cobra por 'm', la cantidad total es la longitud total de canalización instalada).",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root =>
                {
                    // The property pattern matches only when a CubicacionViewModel is found and
                    // IsSectorMatrixMode is true. Then ShowResourceDetailCommand runs with a null
                    // parameter to show the detail layout that holds CantHeaderBox. When no view
                    // model is found, or the mode is already off, nothing runs.
                    if (FindVisualVm<CubicacionViewModel>(root) is { IsSectorMatrixMode: true } vm)
                        vm.ShowResourceDetailCommand.Execute(null);
                },
                TargetSelector = root =>
                {
                    // Takes the header quantity box as the preferred target.
                    var el = TourEngine.FindVisualChildByName(root, "CantHeaderBox");
                    // IsVisible is checked as well as null, because an element can exist in the
                    // tree but be collapsed or inside a hidden parent. A highlight placed on it
                    // would have no on-screen area.
                    if (el != null && el.IsVisible) return el;
                    // When the header box is missing or hidden, the row quantity cell is tried. If
                    // that is not found either, the header box is returned anyway, even if
                    // invisible, and null is returned only when neither exists.
                    return TourEngine.FindVisualChildByName(root, "ItemRowCantCell") ?? el;
                }
            },
            new TourStep
            {
                Id = "cub_item_row",
                TargetElementName = "ItemRowHost",
                Category = "Análisis de Precios",
                Title = "Paso 4: Fila Resumen: MAT $, MO $, $ UNIT fx y GG+UT",
                Description = "Desglosa el precio unitario en costo de Materiales (MAT $), Mano de Obra (MO $), Costo Directo Neto ($ UNIT fx), factor de Gastos Generales y Utilidad (GG+UT), y el precio unitario final de venta en UF.",
                Callout = "Transparencia de Costeo: Separar materiales de mano de obra es indispensable para negociaciones con subcontratistas y reajustes polinómicos por IPC.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root =>
                {
                    // Same mode guard as step 3. The summary row named ItemRowHost is part of the
                    // resource detail layout, not of the matrix.
                    if (FindVisualVm<CubicacionViewModel>(root) is { IsSectorMatrixMode: true } vm)
                        vm.ShowResourceDetailCommand.Execute(null);
                },
                TargetSelector = root =>
                {
                    // Looks up the summary row first.
                    var el = TourEngine.FindVisualChildByName(root, "ItemRowHost");
                    // A visible summary row is used as is.
                    if (el != null && el.IsVisible) return el;
                    // Unlike step 3, the fallback here is a different element, the resource grid,
                    // with no return to the hidden row. The result can be null if the grid is not
                    // in the tree either.
                    return TourEngine.FindVisualChildByName(root, "ResourceGrid");
                }
            },
            new TourStep
            {
                Id = "cub_resource_grid",
                TargetElementName = "ResourceGrid",
                Category = "Análisis de Recursos (APU)",
                Title = "Paso 5: Grilla de Insumos: Desglose de Materiales y Rendimientos",
                Description = "Desglose real de una partida de canalización (ej. '1.1 Ductos Acometida en PVC 110 mm'):\n• Insumo 1: Código 'PVC4S80' · PVC COND. 4\" (110 mm) SC80 · 165 ML a $7.500 MAT + $3.629 MO.\n• Insumo 2: Código 'TERMINAL 4S80+2T' · Terminal 4\" c/2 tuercas · 96 UN a $6.500 MAT + $5.157 MO.\n• Insumo 3: Código 'SOPORTE' · Soporte EPC-BPC · 38 UN a $5.500 MAT + $13.752 MO.\n• Insumo 4: Código 'DESN4' · Cu Desnudo #4 (21.2 mm²) · 23 ML a $3.563 MAT.\nCada insumo suma su costo de material y mano de obra para calcular el Costo Directo Unitario.",
                Callout = "Regla de Rendimientos: La Mano de Obra (MO $) refleja el costo de la cuadrilla (1 Maestro + 1 Ayudante). En 165 ML de ducto subterráneo, el rendimiento típico es 0.35 HH/ML.",
                Placement = TourPlacement.Center,
                OnBeforeShow = root =>
                {
                    // The empty property pattern `{ }` only checks for a non-null view model. Then
                    // both preparations below can run independently of each other.
                    if (FindVisualVm<CubicacionViewModel>(root) is { } vm)
                    {
                        // Leaves the sector matrix mode first, so the resource grid is part of the
                        // shown layout.
                        if (vm.IsSectorMatrixMode)
                            vm.ShowResourceDetailCommand.Execute(null);
                        // Changes the selection only when nothing is selected or the current
                        // partida has no take-off data. A partida the user already picked with
                        // data is left alone.
                        if (vm.SelectedPartida == null || !vm.SelectedPartida.TieneCubicacion)
                        {
                            // Takes the first entry of FilteredPartidas that is both a real
                            // partida and has take-off data. Titles or chapters (EsPartida false)
                            // and empty partidas are skipped. With a list of [chapter, empty
                            // partida, partida with data], the third entry is chosen.
                            var firstCubicada = vm.FilteredPartidas.FirstOrDefault(p => p.EsPartida && p.TieneCubicacion);
                            // When no entry qualifies, for example because of a filter that hides
                            // every partida with data, the selection stays as it was and the grid
                            // may show no rows.
                            if (firstCubicada != null)
                                vm.SelectedPartida = firstCubicada;
                        }
                    }
                },
                TargetSelector = root => TourEngine.FindVisualChildByName(root, "ResourceGrid")
            },
            new TourStep
            {
                Id = "cub_formula_fx",
                TargetElementName = "ResourceGrid",
                Category = "Fórmulas y Mediciones (fx)",
                Title = "Paso 6: Fórmulas Matemáticas Directas (fx) en Celdas",
                Description = "En la columna CANT fx digitas operaciones reales directamente sin calculadora externa:\n• Trazado por tramos en planos: escribe '45+38+52+30' → el sistema calcula 165 ML.\n• Despunte y curvas de conductor: escribe '165*1.08' → aplica 8% de merma reglamentaria (= 178.20 ML).\n• Unidades repetidas por nivel: escribe '12*3' → 12 terminales por piso en 3 pisos (= 36 UN).\n• Horas Hombre de cuadrilla: escribe '165*0.25' → 41.25 HH totales de faena.\nLa celda guarda el resultado y conserva la fórmula matemática para trazabilidad y auditorías.",
                Callout = "Auditoría Transparente: Escribir fórmulas en las celdas demuestra al mandante de dónde proviene cada número sin necesidad de memorias de cálculo anexas.",
                Placement = TourPlacement.Top,
                OnBeforeShow = root =>
                {
                    // Runs the same preparation as step 5, so step 6 also works when it is reached
                    // without step 5 having run just before.
                    if (FindVisualVm<CubicacionViewModel>(root) is { } vm)
                    {
                        // Leaves matrix mode so the resource grid, which the formula step points
                        // into, is on screen.
                        if (vm.IsSectorMatrixMode)
                            vm.ShowResourceDetailCommand.Execute(null);
                        // Checks the current selection under the same rule as step 5: nothing
                        // selected, or selected without take-off data.
                        if (vm.SelectedPartida == null || !vm.SelectedPartida.TieneCubicacion)
                        {
                            // Chooses the first qualifying partida, in the order of the filtered
                            // list.
                            var firstCubicada = vm.FilteredPartidas.FirstOrDefault(p => p.EsPartida && p.TieneCubicacion);
                            // Assigns the selection only when a match exists. Otherwise the grid
                            // keeps whatever it was showing.
                            if (firstCubicada != null)
                                vm.SelectedPartida = firstCubicada;
                        }
                    }
                },
                TargetSelector = root =>
                {
                    // Points at the first row only when the element named ResourceGrid is a
                    // DataGrid and has at least one item. A grid that is empty, or an element of
                    // another type under that name, skips straight to the final fallback.
                    if (TourEngine.FindVisualChildByName(root, "ResourceGrid") is DataGrid dg && dg.Items.Count > 0)
                    {
                        // ContainerFromIndex returns null for a row whose container has not been
                        // generated yet, for example under virtualization. The row is used only
                        // when it exists and is visible.
                        if (dg.ItemContainerGenerator.ContainerFromIndex(0) is FrameworkElement fe && fe.IsVisible)
                            return fe;
                        // The grid has items but no visible first row, so the whole grid is
                        // highlighted instead.
                        return dg;
                    }
                    // Repeats the lookup by name. This returns the element whatever its type, or
                    // null when nothing of that name exists.
                    return TourEngine.FindVisualChildByName(root, "ResourceGrid");
                }
            },
            new TourStep
            {
                Id = "cub_observacion",
                TargetElementName = "ObservacionExpander",
                Category = "Excepciones y Subcontratos",
                Title = "Paso 7: Motivo de No Cubicar y Partidas Globales (gl)",
                Description = "Para partidas que no se desglosan por materiales (ej. 'Trámites y Ensayos TE1 SEC', 'Empalme Eléctrico Provisorio' o 'Subcontrato de Climatización'), despliega este panel para registrar el motivo y las notas comerciales.",
                Callout = "Defensa ante Auditorías: Dejar documentado el motivo técnico protege al estimador cuando la constructora solicita el desglose de partidas globales.",
                Placement = TourPlacement.Top
            },
            new TourStep
            {
                Id = "cub_sc_inspector",
                TargetElementName = "BtnOpenScTomar",
                Category = "Integración SC",
                Title = "Paso 8: Integración Bidireccional con Servicios Comunes (SC)",
                Description = "Con el botón de Integración SC (icono de rayo en la barra de herramientas), vinculas directamente las cantidades calculadas en el módulo de Cubicación SC a la partida activa.",
                Callout = "Cero Doble Digitador: Las longitudes de bandejas, tuberías y alimentadores calculadas en SC se transfieren automáticamente a la cubicación sin riesgo de error de tipeo.",
                Placement = TourPlacement.Bottom,
                TargetSelector = root =>
                {
                    // The SC inspector panel is preferred when it is open, and the toolbar button
                    // is the fallback.
                    var el = TourEngine.FindVisualChildByName(root, "ScInspectorPanel");
                    // Only a panel that is present and visible is used. A closed or collapsed
                    // panel falls through to the button.
                    if (el != null && el.IsVisible) return el;
                    // Returns the button that opens the SC panel. This can be null if the toolbar
                    // does not hold it.
                    return TourEngine.FindVisualChildByName(root, "BtnOpenScTomar");
                }
            },
            new TourStep
            {
                Id = "cub_totals_bar",
                TargetElementName = "TotalsBar",
                Category = "Cierre de Partida",
                Title = "Paso 9: Barra de Totales y Rentabilidad de la Partida",
                Description = "Al pie de la pantalla visualizas el Costo Directo Total de la partida, el recargo de GG+UT aplicado y el subtotal final que se transferirá al Itemizado general de la obra.",
                Callout = "Partida Lista: Cuando el costo directo y los rendimientos están conformes, la partida queda marcada con el indicador verde de 'Lista' en el itemizado.",
                Placement = TourPlacement.Top,
                TargetSelector = root => TourEngine.FindVisualChild<CubicacionTotalsBarControl>(root)
                    ?? TourEngine.FindVisualChildByName(root, "TotalsBarBorder")
                    ?? TourEngine.FindVisualChildByName(root, "TotalsBar")
            },
            new TourStep
            {
                Id = "cub_status_bar",
                TargetElementName = "StatusBar",
                Category = "Atajos & Ayuda",
                Title = "Paso 10: Barra de Estado y Atajos de Productividad",
                Description = "La barra inferior te asiste en tiempo real: muestra si hay cambios pendientes por guardar, la cantidad de recursos de la partida, y el desglose de MO unitario y por fila.\n• Atajos de Oro: Tab para navegar entre celdas, Ctrl+V para pegar desde Excel, Alt+↑↓ para mover filas de insumos, y F2 para editar celda.\n• Fórmulas interactivas: la barra indica la sintaxis admitida y te avisa de inmediato si una fórmula tiene error.",
                Callout = "Flujo Ágil: Usa las flechas ↑ y ↓ en el listado para avanzar de partida en partida sin necesidad de tocar el ratón.",
                Placement = TourPlacement.Top,
                TargetSelector = root => TourEngine.FindVisualChild<CubicacionStatusBarControl>(root)
                    ?? TourEngine.FindVisualChildByName(root, "StatusBarBorder")
                    ?? TourEngine.FindVisualChildByName(root, "StatusBar")
            }
        ]
    };

    /// <summary>
    /// Tour over the circuit and panel take-off screen, id "cubicacion_sc_view", ten steps. Only
    /// steps 9 and 10 have hooks: step 9 opens the catalog drawer and step 10 closes it again, so
    /// the drawer does not stay open once the tour moves on. Both find the view model with
    /// FindVisualVm, searching below the root.
    /// </summary>
    public static readonly TourDefinition CubicacionScTour = new()
    {
        TourId = "cubicacion_sc_view",
        Title = "Guía Profesional: Cubicación de Tableros, Circuitos y Alimentadores (SC & Deptos)",
        Steps =
        [
            new TourStep
            {
                // The first eight steps have neither hooks nor selectors. Their targets are
                // expected to be built and visible in the default layout. Step 4 to step 8 point
                // at band borders inside the circuit grid header.
                Id = "sc_sidebar",
                TargetElementName = "TablerosSidebarBorder",
                Category = "Cuadros y Tableros",
                Title = "Paso 1: Listado de Tableros de Faena y Servicios Comunes",
                Description = "En el panel lateral gestionas todos los tableros del proyecto: Tableros de Fuerza (TDF), Alumbrado (TDA), Tableros Generales (TG), Climatización, Sala de Bombas y Tableros de Departamentos Tipo.",
                Callout = "Jerarquía de Distribución: Agrupar los circuitos bajo su tablero correspondiente es mandatorio según el Pliego Técnico RIC N°02 de la SEC para el cálculo de alimentadores y protecciones.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "sc_resumen_card",
                TargetElementName = "TablerosTotalSummaryCard",
                Category = "Resumen Global SC",
                Title = "Paso 2: Resumen Total de Circuitos y Capacidad de Barras",
                Description = "Muestra la dotación total de circuitos activos, reserva técnica proyectada y porcentaje de ocupación de las barras de distribución del tablero.",
                Callout = "Reserva Reglamentaria SEC: Todo tablero eléctrico debe proyectarse con un mínimo de 25% a 30% de espacio disponible de reserva en riel DIN y barras para futuras ampliaciones (RIC N°02, Secc. 6.2).",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "sc_grid",
                TargetElementName = "CircuitosGrid",
                Category = "Planilla de Circuitos",
                Title = "Paso 3: Planilla de Circuitos: Identificación, Fase y Destino",
                Description = "Cada fila representa un circuito eléctrico derivado con su número de circuito (C-1, C-2, etc.), fase asignada (R, S, T), descripción del consumo (ej. 'Alumbrado Pasillo Piso 3'), potencia en Watts y corriente nominal en Amperes.",
                Callout = "Equilibrio de Fases: Distribuye uniformemente las potencias monofásicas entre las tres fases para no sobrecargar el neutro ni disparar el interruptor general.",
                Placement = TourPlacement.Center
            },
            new TourStep
            {
                Id = "sc_bandas",
                TargetElementName = "BandGrid",
                Category = "Categorías de Canalización",
                Title = "Paso 4: Bandas Agrupadas: Bandeja, Tubería y Montaje",
                Description = "La cabecera superior agrupa las columnas en bandas temáticas: tramo por bandeja portacables, tramo por tubería embutida/a la vista, cajas de paso, terminales TMF y artefactos asociados.",
                Callout = "Claridad Visual: Estas bandas sincronizadas te permiten recorrer canalizaciones complejas de un solo vistazo sin perder la orientación del circuito.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "sc_bandeja",
                TargetElementName = "BandBorderTramoBandeja",
                Category = "Bandeja Portacables",
                Title = "Paso 5: Metraje en Bandeja, Conductor y Sección (mm²)",
                Description = "Especifica la longitud que recorre el circuito por bandejas o escalerillas (L. BAND), el tipo de conductor libre de halógenos (ej. H07Z1-K, RZ1-K) y la sección transversal en mm². El sistema calcula automáticamente la longitud total de cable multiplicando por el número de conductores (Fases + Neutro + Tierra).",
                Callout = "Exigencia Libre de Halógenos: En edificios de reunión de personas y residenciales en altura, el Pliego Técnico RIC N°04 prohíbe el uso de PVC tradicional; exige conductores tipo EVA/H07Z1 con baja emisión de humos tóxicos.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "sc_tuberia",
                TargetElementName = "BandBorderTramoPvc",
                Category = "Tuberías y Ductos",
                Title = "Paso 6: Metraje en Tubería (L. PVC), Tipo de Ducto y Diámetro Ø",
                Description = "Registra los metros que van por tubería embutida en losa o tabique (ej. Conduit PVC flexible, Conduit PVC rígido o tubería metálica EMT). Selecciona el diámetro normalizado (16 mm, 20 mm, 25 mm, 32 mm / 1/2\", 3/4\", 1\").",
                Callout = "Factor de Ocupación Máxima: Según RIC N°04, el conjunto de conductores no debe ocupar más del 33% de la sección transversal interior de la tubería para tramos de 3 o más conductores.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "sc_tmf",
                TargetElementName = "BandBorderTmf",
                Category = "Accesorios de Canalización",
                Title = "Paso 7: Terminales Macho Fijo (TMF), Curvas y Cajas de Paso",
                Description = "Cuantifica los terminales TMF necesarios para ingresar las tuberías al tablero y las cajas de derivación chuqui o cuadradas (100x100, 150x150 mm) en los cambios de dirección de la losa.",
                Callout = "Accesorios Olvidados: Omitir los terminales TMF y contratuercas es una fuga común de margen en faenas grandes donde se instalan miles de salidas de tubería.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "sc_artefactos",
                TargetElementName = "BandBorderArtefactos",
                Category = "Artefactos del Circuito",
                Title = "Paso 8: Asignación de Artefactos de Iluminación y Fuerza",
                Description = "Asigna los artefactos alimentados por cada circuito: focos embutidos LED, equipos herméticos IP65, enchufes schuko 10/16A, conmutadores y equipos de fuerza especiales (extractores, bombas de agua).",
                Callout = "Consistencia de Carga: La suma de artefactos debe cuadrar con la potencia total declarada del circuito para el cálculo de caída de tensión.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "sc_catalogo_drawer",
                TargetElementName = "CatalogoDrawerPanel",
                Category = "Catálogo de Circuitos",
                Title = "Paso 9: Drawer de Circuitos Típicos Normados",
                Description = "Abre el panel lateral de catálogo para insertar circuitos preconfigurados con sus protecciones, calibres y canalizaciones ya dimensionadas bajo norma chilena.",
                Callout = "Velocidad de Cubicación: Cargar circuitos típicos de alumbrado o fuerza motriz agiliza hasta en un 80% el armado de tableros de servicios comunes.",
                Placement = TourPlacement.Left,
                OnBeforeShow = root =>
                {
                    // Opens the drawer by setting IsOpen on the view model's CatalogoDrawer before
                    // the target is looked up. It does nothing when no CubicacionScViewModel is
                    // found below the root.
                    if (FindVisualVm<CubicacionScViewModel>(root) is { } vm)
                        vm.CatalogoDrawer.IsOpen = true;
                },
                TargetSelector = root =>
                {
                    // Looks for the drawer panel by name after the drawer was asked to open.
                    var el = TourEngine.FindVisualChildByName(root, "CatalogoDrawerPanel");
                    // Uses the panel only if it is visible. The drawer may still be collapsed at
                    // this moment even after IsOpen was set.
                    if (el != null && el.IsVisible) return el;
                    // If the drawer is not visible, the circuit grid is highlighted instead, so
                    // the step still has an on-screen target.
                    return TourEngine.FindVisualChildByName(root, "CircuitosGrid");
                }
            },
            new TourStep
            {
                Id = "sc_header_planilla",
                TargetElementName = "BtnResumenSc",
                Category = "Sincronización WBS & Resumen",
                Title = "Paso 10: Resumen de Materiales y Sincronización con el Presupuesto",
                Description = "El botón 'Resumen' consolida los metrajes totales de conductores, tuberías, bandejas y artefactos de todos los tableros de faena.\n• Transferencia al Presupuesto: En la pestaña de Cubicación (APU), el botón de rayo verde 'Tomar SC' transfiere y absorbe automáticamente estas cantidades calculadas en las partidas de obra sin riesgo de error de tipeo.",
                Callout = "Presupuesto Blindado: La sincronización directa desde el Resumen SC garantiza que cada metro de conductor y tubería cubicado en planos quede cobrado en la propuesta económica.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root =>
                {
                    // Closes the drawer again. Otherwise it would stay open from step 9 and could
                    // cover the summary button highlighted here.
                    if (FindVisualVm<CubicacionScViewModel>(root) is { } vm)
                        vm.CatalogoDrawer.IsOpen = false;
                },
                TargetSelector = root => TourEngine.FindVisualChildByName(root, "BtnResumenSc") ?? TourEngine.FindVisualChildByName(root, "CircuitosGrid")
            }
        ]
    };

    /// <summary>
    /// Tour over the unit-price analysis screen, id "apu_view", eight steps. None has an
    /// OnBeforeShow or a TargetSelector. Each target is found only by its TargetElementName and
    /// must already be shown when the step appears.
    /// </summary>
    public static readonly TourDefinition ApuTour = new()
    {
        TourId = "apu_view",
        Title = "Guía Profesional: Análisis de Precios Unitarios (APU) Eléctrico",
        Steps =
        [
            new TourStep
            {
                // The partida list box comes first, with the bubble to its right. Later steps
                // highlight the header card, the cost-distribution bar, the toolbar, the grid and
                // the totals bars of the partida chosen there.
                Id = "apu_partidas",
                TargetElementName = "PartidasListBox",
                Category = "Estructura Presupuestaria",
                Title = "Paso 1: Selección de Partida WBS a Costear",
                Description = "Navega y selecciona cualquier partida del presupuesto (ej. '10.1 BANDEJA 300x100mm'). Filtra en tiempo real o presiona Ctrl+G (Spotlight) para saltar directamente a cualquier código.",
                Callout = "Trazabilidad Total: Cada partida seleccionada carga su Análisis de Precios Unitarios (APU) vinculado a la cubicación real del proyecto.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "apu_header",
                TargetElementName = "ApuHeaderCard",
                Category = "Ficha Técnica de Partida",
                Title = "Paso 2: Encabezado, Unidad y Precio Unitario",
                Description = "Muestra el código del ítem, descripción completa, unidad de medida (ML, UN, GL), cantidad total cubicada (ej. 37 ML) y el Precio Unitario final resultante en UF o $ CLP.",
                Callout = "Impacto en Oferta: El Precio Unitario calculado aquí alimenta directamente el itemizado de venta y los cierres comerciales del proyecto.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "apu_cost_dist",
                TargetElementName = "ApuCostDistBar",
                Category = "Análisis Proporcional",
                Title = "Paso 3: Barra de Desglose Proporcional (Mat, M.O., Eq, SC)",
                Description = "Visualiza el peso porcentual de cada componente del costo directo: Azul = Materiales, Verde = Mano de Obra, Naranja = Equipos/Herramientas, Morado = Subcontratos. Pasa el cursor sobre cada segmento para ver montos exactos y porcentajes.",
                Callout = "Regla del 70/30: En instalaciones eléctricas típicas, materiales representa ~60-70% y mano de obra ~25-35%. Desviaciones extremas señalan partidas a revisar.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "apu_toolbar",
                TargetElementName = "ApuToolbar",
                Category = "Inserción de Insumos",
                Title = "Paso 4: Inserción Rápida (+ Material, Catálogo, + M.O., + Cuadrilla)",
                Description = "Agrega insumos a tu APU: '+ Material' con predictivo IntelliSense (Ctrl+M), abre el 'Catálogo' general, inserta recursos de 'M.O.', o utiliza '+ Cuadrilla' para cuadrillas eléctricas tipo preconfiguradas.",
                Callout = "Generar APU Automático: Si ya cubicaste la partida con materiales del proyecto, el botón 'Generar APU' arma la matriz de insumos en 1 clic.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "apu_grid",
                TargetElementName = "ApuGrid",
                Category = "Matriz de Costeo",
                Title = "Paso 5: Grilla de Recursos, Consumos y Rendimientos",
                Description = "Edita rendimientos (consumo por unidad de partida), precios unitarios en $ CLP, y factores de desperdicio (% Merma) o contingencia (% Imprevistos). La fórmula 'Costo fx' calcula el costo directo unitario en tiempo real.",
                Callout = "Fórmulas Transparentes: Costo fx = Rendimiento × Precio × (1 + Merma% + Imprevistos%). Soporta navegación fluida con flechas y edición tipo Excel.",
                Placement = TourPlacement.Top
            },
            new TourStep
            {
                Id = "apu_cuadrilla",
                TargetElementName = "BtnCuadrillasMenu",
                Category = "Mano de Obra Calibrada",
                Title = "Paso 6: Cuadrillas Tipo y Calibración Dual con 0,025 × FA",
                Description = "Sintoniza la mano de obra del APU con la planilla global del proyecto: calcula el avance diario en ML/día o HH/ML, o pulsa 'Sintonizar FA' para igualar matemáticamente el monto al factor empírico 0,025 × FA.",
                Callout = "Cuadratura Perfecta: Evita diferencias entre el análisis unitario entregado al mandante y el presupuesto global de remuneraciones de la obra.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "apu_subtotales",
                TargetElementName = "ApuSubtotalesBar",
                Category = "Resumen Directo",
                Title = "Paso 7: Subtotales de Insumos y Costo Directo Base",
                Description = "Resume los costos unitarios agrupados por naturaleza: Total Materiales, Total Mano de Obra, Equipos y Subcontratos, consolidando el Costo Directo Neto de la partida.",
                Callout = "Control de Compras: La suma de materiales te indica el presupuesto límite unitario para emitir órdenes de compra a proveedores.",
                Placement = TourPlacement.Top
            },
            new TourStep
            {
                Id = "apu_totals",
                TargetElementName = "ApuTotalsBar",
                Category = "Cierre Económico",
                Title = "Paso 8: Markups Generales y Precio de Venta Unitario (Ctrl+S)",
                Description = "Aplica herramientas (3%), mermas de partida, transporte e imprevistos de alza sobre el costo directo para obtener el Precio Unitario de Venta final. Presiona Ctrl+S para guardar el proyecto.",
                Callout = "Políticas Centralizadas: En 'Coeficientes' puedes ajustar los porcentajes de recargo técnico globales o específicos para esta partida.",
                Placement = TourPlacement.Top
            }
        ]
    };

    /// <summary>
    /// Catalog tour over the central price bank, id "price_bank_view", eight steps with no hooks or
    /// selectors. Steps 4 and 8 both name PriceBankActionsBtn, so the same actions button is
    /// highlighted twice with different text.
    /// </summary>
    public static readonly TourDefinition BancoPreciosTour = new()
    {
        TourId = "price_bank_view",
        Title = "Guía Profesional: Catálogo Central de Precios y Abastecimiento",
        Steps =
        [
            new TourStep
            {
                // The price bank header is the first target. Placement.Bottom keeps the bubble
                // under it, which matches most later steps in this tour.
                Id = "price_header",
                TargetElementName = "PriceBankHeader",
                Category = "Catálogo Central",
                Title = "Paso 1: Base Central de Insumos y Moneda Canónica ($ CLP)",
                Description = "El Banco de Precios almacena la lista maestra de materiales, equipos y rendimientos de mano de obra utilizados por tu empresa. Los precios se registran en pesos chilenos ($ CLP) para reflejar las cotizaciones reales de mercado.",
                Callout = "Centralización de Costos: Unificar los precios en una base central evita que distintos estimadores coticen el mismo cable o disyuntor a tarifas dispares en diferentes proyectos.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "price_search",
                TargetElementName = "SearchBox",
                Category = "Búsqueda de Insumos",
                Title = "Paso 2: Buscador Rápido por Código, Descripción o Fabricante",
                Description = "Encuentra cualquier material en milisegundos buscando por código comercial (ej. 'COND-001'), descripción técnica (ej. 'Conductor H07Z1 2.5 mm2') o fabricante (ej. 'Covisa', 'Madeco', 'Schneider').",
                Callout = "Atajo Ctrl+F: Puedes activar el buscador en cualquier momento con la combinación de teclas Ctrl+F y limpiar el filtro con la tecla Esc.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "price_families",
                TargetElementName = "CategoryChipBar",
                Category = "Filtro por Familias",
                Title = "Paso 3: Filtro por Familias de Instalación Eléctrica",
                Description = "Utiliza los chips superiores para filtrar por especialidad: Conductores (cables de baja y media tensión), Canalizaciones (bandejas, tuberías conduit, escalerillas), Tableros (gabinetes, disyuntores, diferenciales) y Artefactos (iluminación, interruptores, enchufes).",
                Callout = "Familias Normalizadas: La categorización por familias asegura que los reportes de compra de bodega se emitan ordenados según el rubro del proveedor.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "price_actions",
                TargetElementName = "PriceBankActionsBtn",
                Category = "Catálogo Canónico",
                Title = "Paso 4: Cargar Catálogo Base Chile 2026 (800 Insumos Canónicos)",
                Description = "En el menú 'Acciones' puedes cargar el Catálogo Base oficial de QubiCost con más de 800 insumos eléctricos estandarizados para el mercado chileno con precios de referencia actualizados.",
                Callout = "Partida Rápida para Nuevas Empresas: Si tu empresa no cuenta con una lista de precios histórica, el catálogo base te permite comenzar a presupuestar inmediatamente con insumos y códigos reales.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "price_grid",
                TargetElementName = "PriceEntriesGrid",
                Category = "Grilla de Insumos",
                Title = "Paso 5: Grilla de Materiales: Código, Unidad, Precio CLP y MO",
                Description = "Visualiza el catálogo completo. Cada registro especifica la unidad de compra (m, c/u, tira, rollo), precio de lista del material en CLP y el valor unitario sugerido de mano de obra para su instalación.",
                Callout = "Mano de Obra Asociada: Definir la MO unitaria en el insumo permite que al agregarlo a una cubicación se cargue automáticamente tanto el costo del material como el costo del maestro instalador.",
                Placement = TourPlacement.Center
            },
            new TourStep
            {
                Id = "price_detail",
                TargetElementName = "DetailPanel",
                Category = "Ficha del Material",
                Title = "Paso 6: Ficha del Insumo: Proveedor, Marca y Fecha de Cotización",
                Description = "En el panel derecho editas en detalle el insumo seleccionado: proveedor distribuidor (ej. Dartel, Rexel, Rhona), marca de fábrica (ej. Legrand, Bticino), fecha de cotización y proyecto de origen.",
                Callout = "Vigencia de Precios: Registrar la fecha de cotización es vital para saber cuándo un insumo (como el cobre) ha quedado desactualizado por volatilidad del mercado.",
                Placement = TourPlacement.Left
            },
            new TourStep
            {
                Id = "price_project_tab",
                TargetElementName = "ProjectTabItem",
                Category = "Actualización de Obra",
                Title = "Paso 7: Aplicación Controlada de Precios al Proyecto Activo",
                Description = "La pestaña 'Proyecto' compara los precios del presupuesto activo contra los valores vigentes del Banco de Precios. Muestra una grilla comparativa con las diferencias detectadas (precio anterior vs nuevo).",
                Callout = "Seguridad ante Variaciones: El botón 'Aplicar precios al proyecto' actualiza todas las partidas del presupuesto en un solo clic, sin alterar cantidades ni fórmulas de cubicación.",
                Placement = TourPlacement.Left
            },
            new TourStep
            {
                Id = "price_import",
                TargetElementName = "PriceBankActionsBtn",
                Category = "Importación de Proveedores",
                Title = "Paso 8: Importación de Listas Excel / CSV de Distribuidores",
                Description = "Importa listas completas de precios de tus proveedores habituales descargando la plantilla normalizada (.xlsx/.csv). El importador mapea códigos, descripciones, unidades y precios automáticamente.",
                Callout = "Ahorro de Horas Hombre: Actualizar una lista mayorista de 2.000 artículos toma menos de un minuto mediante la importación estructurada.",
                Placement = TourPlacement.Bottom
            }
        ]
    };

    /// <summary>
    /// Tour over the export and offer screen, id "oferta_cierre_view", ten steps. The view model
    /// type is written with its full namespace, MileTo.Wpf.Features.Export.ExportViewModel, because
    /// the using list at the top does not import that namespace. Steps 3–7 go to the configure
    /// step, steps 8 and 9–10 go to the preview and export steps, and only the root's own
    /// DataContext is checked.
    /// </summary>
    public static readonly TourDefinition OfertaCierreTour = new()
    {
        TourId = "oferta_cierre_view",
        Title = "Guía Profesional: Configuración de la Oferta, Vista Previa y Cierre Comercial",
        Steps =
        [
            new TourStep
            {
                // Steps 1 and 2 have no hooks and show over whatever step the export view is
                // currently on. The header card and blocker banner are expected to be visible
                // there.
                Id = "of_header",
                TargetElementName = "OfferHeaderCard",
                Category = "Cierre Comercial",
                Title = "Paso 1: Verificación del Monto Total Neto de la Oferta",
                Description = "Verifica en la cabecera ejecutiva el monto total neto de la propuesta económica (en UF y CLP), el nombre de la obra y el mandante. Este es el valor contractual final que se estampará en la carta de oferta.",
                Callout = "Moneda de Cierre: Confirma que la moneda del total coincida exactamente con lo estipulado en las bases administrativas de la licitación.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "of_blockers",
                TargetElementName = "BlockerBanner",
                Category = "Control de Calidad",
                Title = "Paso 2: Auditoría Automática de Bloqueantes",
                Description = "Si existen partidas sin precio, cantidades en cero o inconsistencias técnicas en la cubicación, este banner rojo te alertará de inmediato e impedirá generar los documentos definitivos hasta resolverlos.",
                Callout = "Filtro de Seguridad Antierrores: Este mecanismo previene enviar presupuestos con omisiones graves que podrían derivar en millonarias pérdidas económicas para el contratista.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "of_stepper",
                TargetElementName = "StepperControl",
                Category = "Flujo de Entrega",
                Title = "Paso 3: Flujo Estructurado: 1 Configurar → 2 Vista Previa → 3 Exportar",
                Description = "El proceso de entrega se divide en tres pasos consecutivos e intuitivos: Paso 1 para configurar documentos y condiciones; Paso 2 para revisar visualmente la vista previa; y Paso 3 para generar los archivos finales.",
                Callout = "Atajos Rápidos: Puedes alternar entre pasos usando los atajos de teclado Ctrl+1, Ctrl+2 y Ctrl+3.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root => { if (root.DataContext is MileTo.Wpf.Features.Export.ExportViewModel vm) vm.GoToConfigureStepCommand.Execute(null); }
            },
            new TourStep
            {
                Id = "of_docs",
                TargetElementName = "ConfigureSubTabs",
                Category = "Selección de Documentos",
                Title = "Paso 4: Selección del Paquete Documental",
                Description = "Elige qué documentos conformarán la entrega: Carta Oferta Comercial, Presupuesto Detallado por Capítulos, Resumen Ejecutivo de Costos o Ficha de Análisis de Precios Unitarios (APU).",
                Callout = "Presentación a Medida: Puedes activar o desactivar documentos según el perfil del receptor (ej. solo resumen ejecutivo para el mandante, o desglose completo para la inspección técnica).",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root => { if (root.DataContext is MileTo.Wpf.Features.Export.ExportViewModel vm) { vm.GoToConfigureStepCommand.Execute(null); vm.IsSubTabDocumentos = true; } }
            },
            new TourStep
            {
                Id = "of_condiciones",
                TargetElementName = "ConfigureSubTabs",
                Category = "Condiciones Comerciales",
                Title = "Paso 5: Validez de la Oferta, Plazos de Faena y Forma de Pago",
                Description = "Configura las condiciones esenciales de la propuesta: Validez de la oferta (estándar: 30 a 60 días corridos), plazo de ejecución de la faena en meses, porcentaje de anticipo y modalidad de estados de pago mensuales.",
                Callout = "Protección ante Alzas de Materiales: Fijar una validez estricta de la oferta (ej. 30 días) te resguarda ante variaciones en el precio del cobre, protecciones importadas y tipo de cambio.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root => { if (root.DataContext is MileTo.Wpf.Features.Export.ExportViewModel vm) { vm.GoToConfigureStepCommand.Execute(null); vm.IsSubTabOferta = true; } }
            },
            new TourStep
            {
                Id = "of_alcances",
                TargetElementName = "ConfigureSubTabs",
                Category = "Alcances y Exclusiones",
                Title = "Paso 6: Delimitación de Alcances y Exclusiones del Contrato",
                Description = "Redacta con precisión los límites de tu suministro eléctrico. Especifica claramente qué incluye la oferta (ej. 'Suministro e instalación completa de alimentadores y tableros') y qué queda estrictamente excluido a cargo del mandante (ej. 'Obras civiles de zanjas, permisos municipales, derechos de empalme distribuidora').",
                Callout = "Blindaje Contractual: Las exclusiones bien redactadas son la principal herramienta legal del contratista para evitar sobrecostos y reclamos durante la ejecución de la obra.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root => { if (root.DataContext is MileTo.Wpf.Features.Export.ExportViewModel vm) { vm.GoToConfigureStepCommand.Execute(null); vm.IsSubTabAlcances = true; } }
            },
            new TourStep
            {
                Id = "of_membrete",
                TargetElementName = "ConfigureSubTabs",
                Category = "Imagen Corporativa",
                Title = "Paso 7: Membrete Corporativo, Logotipo y Profesional Firmante",
                Description = "Personaliza el membrete del documento con el logotipo de tu empresa, datos de contacto (dirección, teléfono, correo) y el nombre y cargo del profesional responsable que suscribe la propuesta.",
                Callout = "Impacto Visual Ejecutivo: Un documento con membrete profesional, tipografía limpia y diseño estandarizado transmite solidez técnica e incrementa la tasa de adjudicación.",
                Placement = TourPlacement.Bottom,
                OnBeforeShow = root => { if (root.DataContext is MileTo.Wpf.Features.Export.ExportViewModel vm) { vm.GoToConfigureStepCommand.Execute(null); vm.IsSubTabMembrete = true; } }
            },
            new TourStep
            {
                Id = "of_preview",
                TargetElementName = "LivePreviewArea",
                Category = "Paso 2 · Vista Previa",
                Title = "Paso 8: Inspección de Vista Previa en Vivo",
                Description = "Pasa al Paso 2 para ver exactamente cómo se imprimirá cada hoja del documento en PDF de alta calidad. Puedes navegar entre páginas y verificar que las tablas, totales y membretes estén impecables.",
                Callout = "Inspección Previa al Envío: Revisa minuciosamente la primera hoja de la Carta Oferta y la última hoja con el resumen general antes de generar el entregable final.",
                Placement = TourPlacement.Left,
                OnBeforeShow = root => { if (root.DataContext is MileTo.Wpf.Features.Export.ExportViewModel vm) vm.GoToPreviewStepCommand.Execute(null); }
            },
            new TourStep
            {
                Id = "of_export",
                TargetElementName = "DeliverStepControl",
                Category = "Paso 3 · Exportar",
                Title = "Paso 9: Exportación Final a PDF y Libro Excel Editable",
                Description = "En el Paso 3 ejecutas la exportación. El botón 'Exportar paquete' (Ctrl+E) compila todos los documentos en un PDF oficial vectorial y genera opcionalmente la planilla Excel con las fórmulas intactas para el cliente.",
                Callout = "Compatibilidad Mandante: Muchos clientes exigen el archivo Excel para cargarlo en su sistema ERP de compras. QubiCost exporta hojas 100% compatibles con fórmulas nativas.",
                Placement = TourPlacement.Left,
                OnBeforeShow = root => { if (root.DataContext is MileTo.Wpf.Features.Export.ExportViewModel vm) vm.GoToExportStepCommand.Execute(null); }
            },
            new TourStep
            {
                Id = "of_baseline",
                TargetElementName = "DeliverStepControl",
                Category = "Línea Base",
                Title = "Paso 10: Congelamiento de Línea Base de Licitación",
                Description = "Una vez presentada la oferta, activa el congelamiento de precios. Esto crea un hito inmutable en el historial del archivo .qce, permitiendo comparar en el futuro cualquier adicional de obra (órdenes de cambio) contra la oferta original adjudicada.",
                Callout = "Trazabilidad de Cambios: La línea base congelada es el respaldo legal definitivo para defender el cobro de aumentos de obra y obras extraordinarias durante la construcción.",
                Placement = TourPlacement.Left,
                OnBeforeShow = root => { if (root.DataContext is MileTo.Wpf.Features.Export.ExportViewModel vm) vm.GoToExportStepCommand.Execute(null); }
            }
        ]
    };

    /// <summary>
    /// Tour over the labour planning screen, id "mano_de_obra_view", ten steps. None of them has a
    /// hook or a selector, so each target must be on screen when its step appears.
    /// </summary>
    public static readonly TourDefinition ManoDeObraTour = new()
    {
        TourId = "mano_de_obra_view",
        Title = "Guía Profesional: Mano de Obra, Dotación y Costos de Empresa",
        Steps =
        [
            new TourStep
            {
                // The first target is the hero card named MoHeroCard. The remaining steps move
                // through the KPI bar, parameters, chart, direct and indirect sections, the two
                // tables, the projection button and the bottom bar, in that order.
                Id = "mo_intro",
                TargetElementName = "MoHeroCard",
                Category = "Fundamentos Eléctricos",
                Title = "Paso 1: ¿Qué es Mano de Obra Directa vs Indirecta?",
                Description = "En toda obra eléctrica existen dos tipos de personal: la M.O. Directa (quienes montan ductos, tiran cables, fijan tableros y conectan artefactos; su costo varía según los metros instalados) y la M.O. Indirecta (supervisores, jefes de obra, prevencionistas y bodegueros que administran la faena; su costo es fijo mensual). Separar ambos conceptos evita pérdidas en licitaciones.",
                Callout = "Regla de Oro del Estimador: Jamás mezcles supervisión con instalación. La mano de obra directa se calcula por rendimiento (HH/m), mientras que la indirecta se presupuesta por meses corridos de permanencia en faena.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "mo_kpis",
                TargetElementName = "MoKpiBar",
                Category = "Panel de Control KPI",
                Title = "Paso 2: Tarjetas KPI y Costo Empresa Real",
                Description = "Estas cuatro tarjetas resumen el gasto total de personal en tiempo real. En Chile, un trabajador no le cuesta a la empresa solo su sueldo de bolsillo (líquido). El costo empresa real suma gratificación legal, cotizaciones previsionales (AFP, Fonasa/Isapre, Seguro Cesantía) y seguro de accidentes del trabajo (Mutual o ACHS).",
                Callout = "Cálculo del Bolsillo Real: Si un maestro pacta $800.000 líquidos, el costo que la constructora desembolsa ronda entre $1.100.000 y $1.200.000 mensuales. Olvidar este sobrecosto legal es la principal causa de pérdidas en obras eléctricas.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "mo_parametros",
                TargetElementName = "MoParamsCard",
                Category = "Parámetros de Faena",
                Title = "Paso 3: Plazo de Obra, Leyes Sociales y Curva de Distribución",
                Description = "Configura aquí las variables maestras: duración de obra en meses (ej. 12 meses), porcentaje de Leyes Sociales (en Chile 35% a 45%) y Curva de Distribución. Puedes elegir distribución 'Campana' (la dotación inicia suave, alcanza su pico al medio y decae al entregar) o 'Plana' (cuadrilla fija mes a mes).",
                Callout = "Realismo Operativo: En obras de edificación o industriales nadie entra el día 1 con 30 obreros. La cuadrilla ingresa escalonada conforme avanza la obra civil (obra gruesa → losas → tabiques → terminaciones).",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "mo_chart",
                TargetElementName = "MoChartSection",
                Category = "Histograma de Dotación",
                Title = "Paso 4: Histograma Mensual de Trabajadores en Faena",
                Description = "Este gráfico proyecta cuántas personas estarán simultáneamente en obra cada mes. Las columnas azules representan a los trabajadores directos en terreno, las columnas amarillas a la supervisión indirecta, y la línea punteada roja marca la dotación promedio ponderada de la faena.",
                Callout = "Gestión de Cuadrillas: La columna más alta es tu 'Dotación Pico'. Te indica en qué mes exacto requerirás el máximo de vestidores, baños químicos, herramientas y supervisión en terreno.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "mo_directa",
                TargetElementName = "MoDirectaSection",
                Category = "Costeo · M.O. Directa",
                Title = "Paso 5: Configuración de Cuadrillas y Sueldos Base en Terreno",
                Description = "Aquí defines los cargos directos que ejecutarán la obra: Maestro Primera M1 ($850.000 líquido base), Maestro Segunda M2 ($650.000) y Ayudante ($520.000). Al ingresar el sueldo base pactado, el sistema calcula de inmediato la columna 'c/ leyes' con el costo total de empresa.",
                Callout = "Composición de Cuadrilla: La proporción estándar chilena más eficiente en instalaciones eléctricas es de 1 Maestro M1 + 1 Maestro M2 + 1 Ayudante por cada frente de trabajo en losas y alimentadores.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "mo_indirecta",
                TargetElementName = "MoIndirectaSection",
                Category = "Costeo · M.O. Indirecta",
                Title = "Paso 6: Supervisión, Jefaturas y Fracción de Obra",
                Description = "Contempla los cargos de soporte: Jefe de Obra, Supervisor SEC Clase A, Prevencionista de Riesgos (APR) y Bodeguero. El campo clave es 'FRACCIÓN obra': si un profesional atiende dos proyectos a la vez, ingresas 0,50 (50% de su sueldo lo paga esta obra). Si está exclusivo 100%, ingresas 1,00.",
                Callout = "Prorrateo Eficiente: Prorratear la supervisión compartida permite presentar ofertas altamente competitivas en licitaciones sin sobrecargar los costos fijos de un solo contrato.",
                Placement = TourPlacement.Left
            },
            new TourStep
            {
                Id = "mo_cargos_grid",
                TargetElementName = "MoCargoTableSection",
                Category = "Matriz de Asignación",
                Title = "Paso 7: Matriz Heatmap de Dotación Mensual por Cargo",
                Description = "Esta tabla muestra el número de trabajadores asignados a cada puesto en cada mes del proyecto. Las celdas se colorean según la intensidad del personal respecto al pico. Puedes hacer clic en cualquier celda y sobreescribir el número manualmente si requieres reforzar un mes específico.",
                Callout = "Flexibilidad Total: Si dejas una celda en blanco o borras su valor, el sistema vuelve automáticamente a calcular la dotación basada en la curva teórica matemática seleccionada.",
                Placement = TourPlacement.Top
            },
            new TourStep
            {
                Id = "mo_cost_grid",
                TargetElementName = "MoCostTableSection",
                Category = "Flujo de Fondos (Cash Flow)",
                Title = "Paso 8: Proyección de Desembolsos Financieros Mensuales",
                Description = "Esta matriz convierte el headcount de personas en dinero líquido real mes a mes. Te muestra con exactitud cuánto capital de trabajo necesitará transferir tu empresa constructora en cada fecha de pago de anticipos, sueldos de fin de mes e imposiciones en Previred.",
                Callout = "Sincronización con Estados de Pago: Cruza esta tabla con el calendario de cobros al cliente (Estados de Pago) para anticipar meses con brechas de liquidez y solicitar anticipos de contrato.",
                Placement = TourPlacement.Top
            },
            new TourStep
            {
                Id = "mo_proyeccion",
                TargetElementName = "ProjectionButton",
                Category = "Simulador Avanzado",
                Title = "Paso 9: Proyección Teórica y Botón Tomar Proyección",
                Description = "El botón '📈 Proyección MO' abre un simulador avanzado que calcula la dotación teórica exacta a partir de las Horas-Hombre (HH) totales de tus partidas cubicadas. Una vez revisada, el botón '⚡ Tomar proyección' transfiere el promedio redondeado directamente a la planilla sin digitar a mano.",
                Callout = "Cero Descuadre entre Planos y Personal: La proyección vincula los metros de cable y conduit medidos en planos con el número exacto de jornales necesarios para instalarlos en el plazo previsto.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "mo_resumen",
                TargetElementName = "MoBottomBar",
                Category = "Cierre y Oferta",
                Title = "Paso 10: Consolidación Final e Impacto en el Presupuesto",
                Description = "La barra inferior consolida la inversión total en Mano de Obra: sueldos base, total de leyes sociales y el gran total general en pesos chilenos (CLP) y Unidades de Fomento (UF). Este valor se transfiere automáticamente a la hoja de Cierre y Gastos Generales de la propuesta económica.",
                Callout = "Blindaje Financiero: Al presupuestar con precisión la mano de obra mensual y las leyes sociales, garantizas que la utilidad neta de tu empresa eléctrica quede protegida contra sobrecostos laborales durante la ejecución.",
                Placement = TourPlacement.Top
            }
        ]
    };

    /// <summary>
    /// Tour over the protective equipment screen, id "epp_view", ten steps, with no hooks or
    /// selectors. Each step relies on its named section being visible in the current layout.
    /// </summary>
    public static readonly TourDefinition EppTour = new()
    {
        TourId = "epp_view",
        Title = "Guía Profesional: Seguridad, EPP e Indumentaria Operativa",
        Steps =
        [
            new TourStep
            {
                // Starts at the hero card named EppHeroCard with the bubble below it. The later
                // steps follow the screen downward to the bottom bar.
                Id = "epp_intro",
                TargetElementName = "EppHeroCard",
                Category = "Fundamentos de Seguridad",
                Title = "Paso 1: ¿Qué es el Módulo de EPP y de Dónde Nacen sus Datos?",
                Description = "Este módulo presupuesta toda la indumentaria de trabajo y los Elementos de Protección Personal (EPP) exigidos por la legislación chilena (DS 594, Ley 16.744 y normativas SEC). Los datos no se inventan: se sincronizan dinámicamente con la duración de la obra y el headcount de trabajadores presupuestados en el módulo de Mano de Obra.",
                Callout = "Normativa y Legalidad: La empresa instaladora está obligada por ley a proporcionar EPP certificados y sin costo al trabajador. Presupuestar este rubro con precisión evita descalificaciones en licitaciones y multas de la Inspección del Trabajo.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "epp_kpis",
                TargetElementName = "EppKpiBar",
                Category = "Panel de Control KPI",
                Title = "Paso 2: Tarjetas KPI y Desglose Financiero en Tiempo Real",
                Description = "Estas 4 tarjetas consolidan la inversión total: 1) Gran Total EPP & Indumentaria (en CLP y UF), 2) Subtotal M.O. Directa (personal de terreno), 3) Subtotal M.O. Indirecta (supervisores y jefaturas), y 4) Accesorios Opcionales (costo fijo de seguridad complementaria).",
                Callout = "Control de Costos: Te permite verificar al instante qué porcentaje del gasto en seguridad corresponde a desgaste operativo en faena versus equipamiento de supervisión y herramientas de protección colectiva.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "epp_params",
                TargetElementName = "EppParamsCard",
                Category = "Parámetros y Sincronización",
                Title = "Paso 3: Parámetros de Faena: De Dónde Vienen y Cuáles se Editan",
                Description = "Aquí se definen las 5 variables motor: 1) 'Meses de Obra' (plazo del contrato), 2) 'Ciclo Directa' y 3) 'Ciclo Indirecta' (meses de permanencia activa), 4) 'Promedio Directo' (jornales promedio mensual en terreno) y 5) 'Dotación Indirecta' (número de profesionales fijos). Todos los 5 campos son editables para modelar contingencias.",
                Callout = "Origen de los Datos: Al abrir el proyecto, estos valores se leen automáticamente del módulo de Mano de Obra. Si modificas las cuadrillas en MO, presiona el botón '↻ Sync MO' en la barra superior para actualizar estos parámetros.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "epp_formula",
                TargetElementName = "EppFormulaInfo",
                Category = "Fórmula Matemática",
                Title = "Paso 4: Fórmula Automática de Reposición por Desgaste",
                Description = "La cantidad requerida de cada prenda se calcula mediante la fórmula: Cantidad = (Meses de Obra ÷ Ciclo de Recambio) × Dotación. Por ejemplo, si una obra dura 12 meses y los guantes de cabritilla se reponen cada 2 meses (Ciclo = 2) para 10 maestros, el sistema calculará: (12 ÷ 2) × 10 = 60 pares.",
                Callout = "Ciclos de Desgaste Real: El calzado dieléctrico suele recambiarse cada 6 a 12 meses, los pantalones y geólogos cada 4 a 6 meses, y los elementos de alta fricción (guantes, antiparras) cada 1 a 2 meses.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "epp_directa",
                TargetElementName = "EppDirectaSection",
                Category = "Indumentaria Terreno",
                Title = "Paso 5: EPP de M.O. Directa: Campos Editables y Precios Unitarios",
                Description = "Esta tabla lista el vestuario obligatorio de los instaladores: calzado de seguridad dieléctrico (con aislación probada a 20 kV), cascos clase E, antiparras antiempañantes, guantes de maniobra y ropa térmica. Puedes editar libremente el Concepto, forzar la Cantidad o ajustar el Precio Unitario (P. UNIT) según tus cotizaciones con distribuidores.",
                Callout = "Edición Dinámica: El botón '+ Ítem' agrega nuevas prendas a la categoría. El botón '×' elimina las que no apliquen. El subtotal se recalcula de inmediato al cambiar cantidades o precios.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "epp_indirecta",
                TargetElementName = "EppIndirectaSection",
                Category = "Indumentaria Supervisión",
                Title = "Paso 6: EPP de M.O. Indirecta: Vestuario Técnico de Supervisión",
                Description = "Contempla la indumentaria para el Jefe de Obra, Supervisor SEC, Experto en Prevención de Riesgos (APR) y Bodeguero. Incluye geólogos ejecutivos con cintas reflectantes de alta visibilidad, parkas impermeables institucionales y calzado de inspección técnica. Los campos 'Concepto', 'CANT' y 'P. UNIT' son editables.",
                Callout = "Identidad y Seguridad: La normativa exige diferenciar visualmente en faena al personal de supervisión y prevención de riesgos respecto a las cuadrillas de montaje.",
                Placement = TourPlacement.Left
            },
            new TourStep
            {
                Id = "epp_opcionales",
                TargetElementName = "EppOpcionalesSection",
                Category = "Accesorios Especiales",
                Title = "Paso 7: Accesorios Opcionales, Trabajo en Altura y Costo Fijo",
                Description = "Agrupa equipamiento de protección colectiva o para faenas críticas: arneses de cuerpo completo con doble cabo de vida y amortiguador para trabajos sobre andamios o escaleras, fonos auditivos tipo copa para salas de grupo electrógeno, bloqueador solar factor 50+ y botiquines. Tienen costo fijo por faena.",
                Callout = "Activación Rápida: La casilla 'Incluir en presupuesto' te permite sumar o restar estos accesorios del costo final de la oferta con un solo clic, sin perder las cotizaciones ingresadas.",
                Placement = TourPlacement.Top
            },
            new TourStep
            {
                Id = "epp_switcher",
                TargetElementName = "EppGroupingSwitcher",
                Category = "Vistas Analíticas",
                Title = "Paso 8: Modos de Agrupación: Categorías, Cuadrilla y Fase de Obra",
                Description = "Este conmutador te permite ver el presupuesto bajo 3 perspectivas: 1) 'Por Categorías' (vista canónica de compra directa/indirecta), 2) 'Por Cuadrilla' (calcula el costo promedio de EPP por trabajador en cada frente), y 3) 'Por Fase de Obra' (organiza los desembolsos según las etapas constructivas: arranque, obra gruesa y terminaciones).",
                Callout = "Análisis Estratégico: La vista 'Por Cuadrilla' es ideal para justificar costos de seguridad ante la constructora o mandante en obras de edificación e industriales.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "epp_toolbar",
                TargetElementName = "EppToolbarActions",
                Category = "Herramientas de Barra",
                Title = "Paso 9: Catálogo Rápido, Sincronización y Guardado",
                Description = "En la barra superior dispones de herramientas clave: '📦 + Catálogo' abre un menú con insumos estándar precotizados para insertarlos sin escribir a mano; '↻ Sync MO' reimporta la dotación y meses desde Mano de Obra; y 'Guardar EPP' persiste toda la configuración en el archivo de proyecto (.qce).",
                Callout = "Accesos Directos: También puedes saltar directamente a revisar las cuadrillas con '👷 Mano de obra' o ver el impacto en el presupuesto con '📊 Desglose'.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "epp_bottom",
                TargetElementName = "EppBottomBar",
                Category = "Cierre Presupuestario",
                Title = "Paso 10: Consolidación e Impacto en Gastos Generales",
                Description = "La barra inferior muestra el Gran Total de EPP consolidado en CLP y UF. Este valor se transfiere automáticamente a los Gastos Generales (ítem 3.5 Costos Indirectos de Faena) en la hoja de Costos y Cierre de la licitación, blindando tu margen de utilidad.",
                Callout = "Integración Total: Al no quedar como costo directo de las partidas, el EPP no distorsiona los precios unitarios de los metros de canalización o cableado, manteniendo tu oferta limpia y transparente ante el mandante.",
                Placement = TourPlacement.Top
            }
        ]
    };

    /// <summary>
    /// Dashboard summary tour, id "dashboard_resumen_view", sixteen steps with no OnBeforeShow.
    /// Steps 2–6 all name DashboardKeyFiguresSection but supply a TargetSelector that picks card 0
    /// to 4 of that section through GetKeyFigureCard. Steps 11–12 share
    /// DashboardCriticalItemsSection, and steps 1 and 16 share DashboardHeaderPanel.
    /// </summary>
    public static readonly TourDefinition ResumenTour = new()
    {
        TourId = "dashboard_resumen_view",
        Title = "Guía Profesional: Cómo Analizar el Resumen y Cierre de la Propuesta",
        Steps =
        [
            new TourStep
            {
                // The header panel is highlighted here and again in the last step, each time with
                // different text about it.
                Id = "dash_header",
                TargetElementName = "DashboardHeaderPanel",
                Category = "Ficha de Licitación",
                Title = "Paso 1: Ficha del Proyecto, Moneda y Estado de Avance",
                Description = "La cabecera superior resume la identidad contractual de la propuesta: nombre oficial de la obra (ej. Proyecto Cruz del Sur), cliente mandante, ubicación geográfica, estado del estudio (Borrador / En Revisión / Aprobado) y la moneda base activa (CLP o UF con su valor del día). El botón 'Recalcular' actualiza al instante todos los análisis tras cualquier cambio en cubicación o precios.",
                Callout = "Control de Bases de Licitación: Antes de emitir tu oferta definitiva, comprueba que el nombre de la obra y la moneda coincidan al milímetro con las bases administrativas del mandante para evitar descalificaciones.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "dash_cifra_valor",
                TargetElementName = "DashboardKeyFiguresSection",
                TargetSelector = root => GetKeyFigureCard(root, 0),
                Category = "Cifras Clave · 1 de 5",
                Title = "Paso 2: Valor Oficial de la Oferta (con IVA y Neto)",
                Description = "Es el monto contractual final que se presentará al cliente en la Carta Oferta. Se obtiene sumando el Costo Directo + Gastos Generales + Imprevistos + Utilidad para llegar a la Venta Neta (ej. 23.600,661 UF). Sobre ese valor neto se aplica el 19% de IVA en Chile (factor 1,19) para alcanzar el valor bruto total a cobrar (28.084,787 UF, aprox. $1.123 millones).",
                Callout = "Boleta de Garantía y Contrato: Este es el número legal exacto con el que se emite la boleta bancaria de seriedad de la oferta y el que regirá el contrato de construcción.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "dash_cifra_margen",
                TargetElementName = "DashboardKeyFiguresSection",
                TargetSelector = root => GetKeyFigureCard(root, 1),
                Category = "Cifras Clave · 2 de 5",
                Title = "Paso 3: Margen Real y Utilidad Líquida de la Empresa",
                Description = "Mide qué porcentaje de la venta neta le queda a tu empresa como beneficio económico limpio tras absorber todos los costos. Un margen de 13,4% significa que de cada 100 UF vendidas netas, 13,4 UF ($117.427.711 CLP) son utilidad líquida para la empresa, mientras que las 86,6 UF restantes se destinan a pagar materiales, sueldos y leyes sociales.",
                Callout = "Veredicto Saludable vs Riesgoso: En instalaciones eléctricas en Chile el margen bruto normal oscila entre 12% y 25%. Si el margen cae por debajo del 10%, el sistema advierte en rojo porque cualquier atraso o rotura de materiales en obra te dejaría trabajando a pérdida.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "dash_cifra_partidas",
                TargetElementName = "DashboardKeyFiguresSection",
                TargetSelector = root => GetKeyFigureCard(root, 2),
                Category = "Cifras Clave · 3 de 5",
                Title = "Paso 4: Partidas Listas y Porcentaje de Confianza",
                Description = "Indica el avance y completitud técnica de tu estudio. '147 / 189' significa que de las 189 partidas del itemizado, 147 ya tienen cubicación medida en planos y precios unitarios vigentes. 'Confianza 78%' refleja que el 78% del costo total está respaldado matemáticamente, restando un 22% aún sin cuantificar.",
                Callout = "Regla del 95%: Jamás envíes una propuesta definitiva con menos del 95% de confianza. Un presupuesto con 42 partidas pendientes es solo un borrador estimativo preliminar que puede esconder costos millonarios imprevistos.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "dash_cifra_riesgo",
                TargetElementName = "DashboardKeyFiguresSection",
                TargetSelector = root => GetKeyFigureCard(root, 3),
                Category = "Cifras Clave · 4 de 5",
                Title = "Paso 5: Riesgo de Oferta y Sensibilidad ante Inflación",
                Description = "Somete tu propuesta a una prueba de estrés ante alzas de mercado. El valor '+10% → +2,9%' advierte que si los distribuidores suben los precios de cables y canalizaciones un 10% (por subidas del cobre o dólar), el costo total de la obra aumentará un 2,9% sobre la venta neta, consumiendo casi un cuarto de tu margen de utilidad.",
                Callout = "Cláusula de Reajuste: Conocer esta sensibilidad te permite incluir en las condiciones comerciales de la oferta una fórmula de reajuste polinómico por IPC o variación de metales para blindar el contrato.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "dash_cifra_pareto",
                TargetElementName = "DashboardKeyFiguresSection",
                TargetSelector = root => GetKeyFigureCard(root, 4),
                Category = "Cifras Clave · 5 de 5",
                Title = "Paso 6: Concentración Clase A (Ley 80/20 de Adquisiciones)",
                Description = "Aplica la Ley de Pareto a tus adquisiciones: el 20% de las partidas concentra el 80% del dinero de la obra. '38,3% en 10 partidas' te alerta que apenas 10 partidas críticas (transformador, celdas compactas, grupo electrógeno y alimentadores de fuerza principales) mueven casi todo el costo directo del proyecto.",
                Callout = "Negociación Inteligente: No pierdas tiempo regateando pernos, terminales o cajas de $100 pesos. Concentra el 90% de tus esfuerzos de compra en negociar descuentos por volumen en esas 10 partidas con distribuidores oficiales.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "dash_waterfall",
                TargetElementName = "DashboardWaterfallSection",
                Category = "Estructura Financiera",
                Title = "Paso 7: Cascada de Precio: Del Costo de Ejecución a la Venta",
                Description = "Este gráfico descompone visualmente cómo se forma el precio final paso a paso: parte desde el Costo Directo (Materiales, Mano de Obra y Equipos), suma los Gastos Generales (oficina técnica, camionetas, seguros de obra), añade los Imprevistos (contingencias de faena) y la Utilidad neta de la constructora hasta llegar al Precio Venta Neto.",
                Callout = "Auditoría en Mesa de Negociación: Si el mandante exige una rebaja comercial, la cascada te permite defender cada componente y saber con exactitud cuánto margen puedes ceder sin entrar en zona de riesgo.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "dash_composition",
                TargetElementName = "DashboardCompositionSection",
                Category = "Naturaleza de Costos",
                Title = "Paso 8: Reparto del Costo: Materiales vs Mano de Obra",
                Description = "El gráfico circular de dona muestra qué porcentaje de la inversión se destina a Materiales (conductores, tableros, bandejas) y qué porcentaje a Mano de Obra (cuadrillas de maestros y ayudantes en terreno). En obras eléctricas típicas en Chile, los Materiales representan el 55%-65% y la Mano de Obra oscila entre el 30% y 40%.",
                Callout = "Detección de Desvíos: Si la mano de obra supera el 45%, tus rendimientos pueden estar sobredimensionados; si está bajo el 25%, existe un alto riesgo de haber subestimado el esfuerzo humano de montaje.",
                Placement = TourPlacement.Left
            },
            new TourStep
            {
                Id = "dash_pareto",
                TargetElementName = "DashboardParetoSection",
                Category = "Curva ABC y Pareto",
                Title = "Paso 9: Gráfico de Pareto: La Curva que Separa lo Crítico de lo Menor",
                Description = "Muestra visualmente la curva acumulada (línea punteada dorada de referencia al 80%) y las barras de participación porcentual de cada partida. Las barras azules más altas corresponden a la Clase A: partidas que por sí solas mueven el costo de toda la instalación eléctrica.",
                Callout = "Prioridad en Compras: La curva de Pareto te indica qué órdenes de compra deben emitirse primero para congelar precios con los fabricantes antes del inicio de las faenas.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "dash_sensitivity",
                TargetElementName = "DashboardSensitivitySection",
                Category = "Simulación de Riesgo",
                Title = "Paso 10: Curva de Sensibilidad: Variación de Precios de Mercado",
                Description = "Este gráfico proyecta la venta neta ante escenarios de variación de precios (-10%, -5%, Base, +5%, +10%, +15%, +20%). La línea punteada dorada modela la pendiente de impacto en la oferta, permitiendo anticipar el efecto de fluctuaciones del dólar o del cobre en la rentabilidad.",
                Callout = "Estrategia Contractual: Un presupuesto con alta pendiente de sensibilidad exige acordar con el mandante compras tempranas de conductores o anticipos de obra para aprovisionar materiales críticos.",
                Placement = TourPlacement.Left
            },
            new TourStep
            {
                Id = "dash_critical",
                TargetElementName = "DashboardCriticalItemsSection",
                Category = "Compras Estratégicas",
                Title = "Paso 11: Tabla de Partidas Críticas: La Clase A se Negocia Primero",
                Description = "Lista exhaustiva de las partidas de mayor impacto ordenadas por monto decreciente. Para cada una muestra su código, nombre, categoría, monto en UF/CLP, porcentaje de participación y su clasificación (Clase A). Al hacer clic en 'Ir →' navegas directo a cubicar o editar los insumos de esa partida.",
                Callout = "Ruta de Adquisiciones: Esta lista es el plan de trabajo del jefe de compras: las primeras 5 partidas (tuberías TRLH, tableros TDA y grupos electrógenos) representan la mayor parte del flujo financiero del proyecto.",
                Placement = TourPlacement.Top
            },
            new TourStep
            {
                Id = "dash_critical_tools",
                TargetElementName = "DashboardCriticalItemsSection",
                Category = "Filtros & Productividad",
                Title = "Paso 12: Buscador Rápido, Filtros Tipo A/B/C y Exportación a Excel",
                Description = "Usa los botones superiores para ordenar por impacto, buscar cualquier partida por texto en tiempo real, o filtrar por segmentos: 'Todas', 'Tipo A', 'Tipo B' o 'Tipo C'. El botón 'Excel' exporta esta matriz crítica en formato de hoja de cálculo lista para solicitar cotizaciones masivas a distribuidores.",
                Callout = "Cotización Rápida: Envía la lista de partidas críticas en Excel a 3 distribuidores autorizados (Schneider, Legrand, Covisa) para comparar listas de precios y amarrar el mayor descuento por volumen.",
                Placement = TourPlacement.Top
            },
            new TourStep
            {
                Id = "dash_alerts",
                TargetElementName = "CardAlertasCierre",
                Category = "Control de Calidad",
                Title = "Paso 13: Alertas de Cierre: Puntos que Frenan la Emisión",
                Description = "Esta tarjeta izquierda actúa como un semáforo de seguridad obligatorio. Detecta automáticamente partidas con precio $0, líneas con cantidad cero, cubicaciones sin área asignada o desequilibrios de costos antes de que el cliente los descubra en la apertura de ofertas.",
                Callout = "Regla Licitación Cero Errores: Si existen alertas críticas en rojo o ámbar, no emitas la propuesta. Haz clic en 'Ver revisión completa' para que la app te lleve directo a corregir la celda con observaciones.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "dash_workflow",
                TargetElementName = "CardFlujoCierre",
                Category = "Ruta Metodológica",
                Title = "Paso 14: Flujo de Cierre: Las 6 Etapas Hacia la Adjudicación",
                Description = "Esta tarjeta central guía el ciclo de vida secuencial del presupuesto: 1. Proyecto, 2. Itemizado, 3. Cubicación, 4. Precios, 5. Revisión y 6. Exportar. Los círculos verdes indican etapas completas y el círculo azul marca la fase activa en progreso. Al hacer clic en cualquier etapa, navegas directamente a ese módulo.",
                Callout = "Metodología Blindada: Respetar la secuencia metodológica garantiza que ningún cálculo quede inconcluso y que tu propuesta cumpla los estándares más exigentes de la industria chilena.",
                Placement = TourPlacement.Top
            },
            new TourStep
            {
                Id = "dash_audit",
                TargetElementName = "CardActividadAuditoria",
                Category = "Auditoría y Trazabilidad",
                Title = "Paso 15: Actividad y Auditoría: Historial Inmutable de Cambios",
                Description = "Registra cronológicamente cada apertura, guardado y edición realizada sobre el archivo del presupuesto, identificando la fecha, la hora exacta y el nombre del usuario o estimador responsable. Permite auditar qué partidas cambiaron y verificar quién autorizó los últimos ajustes de precios.",
                Callout = "Seguridad Colaborativa: Si varios estimadores o revisores trabajan sobre el archivo, el historial de auditoría garantiza transparencia absoluta y previene modificaciones no autorizadas.",
                Placement = TourPlacement.Left
            },
            new TourStep
            {
                Id = "dash_final_offer",
                TargetElementName = "DashboardHeaderPanel",
                Category = "Emisión de la Oferta",
                Title = "Paso 16: Emisión Final: Carta Oferta y Documentos de Licitación",
                Description = "Con todas las cifras clave validadas, sin alertas bloqueantes y las 6 etapas completadas, presiona el botón azul 'Oferta y cierre' en la cabecera superior. Te conducirá al asistente de emisión para configurar los plazos de validez, condiciones comerciales y compilar el paquete PDF oficial junto con el libro Excel editable para el cliente.",
                Callout = "Propuesta Ganadora: Tu presupuesto cuenta con respaldo técnico riguroso, trazabilidad matemática y márgenes protegidos. ¡Estás listo para enviar y ganar la licitación!",
                Placement = TourPlacement.Bottom
            }
        ]
    };

    /// <summary>
    /// Cost breakdown tour, id "desglose_costos", twenty-one steps. Hooks choose a tab of the cost
    /// view by CostoTabKind: Composicion for steps 1, 8–10 and 21, Cierre for 11–14, Familias for
    /// 15–17, MoViaticos for 18–19 and GastosOperacionales for 20. Steps 2–7 set no tab and keep
    /// whatever tab is current. GetCostoVm may return null, and the `?.` then skips the tab change
    /// instead of throwing.
    /// </summary>
    public static readonly TourDefinition DesgloseCostosTour = new()
    {
        TourId = "desglose_costos",
        Title = "Guía Maestra: Desglose de Costos, Cierre Comercial y Márgenes",
        Steps =
        [
            new TourStep
            {
                // Selects the composition tab at the start so that steps 2–7, which set no tab,
                // follow on a known tab.
                Id = "costo_acciones",
                TargetElementName = "BarraAccionesCosto",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.Composicion); },
                Category = "Control de Cierre",
                Title = "Paso 1: Barra Superior: UF, Presets y Políticas de Proyecto",
                Description = "En esta barra controlas la moneda de evaluación (UF o CLP del día), puedes restaurar parámetros por defecto, guardar tu configuración actual como plantilla favorita ('Guardar preset') o copiar los factores de éxito de otro proyecto ('Cargar de otro proyecto'). El botón 'Fijar factores actuales' congela los números para auditorías sin alterar los montos.",
                Callout = "Ahorro de Tiempo: Al cotizar obras similares (ej. edificios residenciales repetitivos), usa 'Cargar de otro proyecto' para importar en 1 segundo tus márgenes y factores ya negociados.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "costo_ejecucion",
                TargetElementName = "KpiCostoEjecucion",
                Category = "KPI 1: Costo Directo",
                Title = "Paso 2: Costo de Ejecución: El Piso Físico de Faena",
                Description = "Es la inversión física directa necesaria para materializar las instalaciones en terreno: suma los materiales de cubicación y APU, un 3% estimado de ferretería menor e insumos de montaje, la mano de obra total (directa e indirecta con leyes sociales) y los gastos operacionales de faena. No incluye recargos de administración central ni ganancias.",
                Callout = "Piso Financiero Prohibido: Jamás ofertes por debajo de este valor. Si cobras menos que el Costo de Ejecución, tu empresa pagará dinero de su propio bolsillo para terminar la obra.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "costo_proyecto",
                TargetElementName = "KpiCostoProyecto",
                Category = "KPI 2: Costo Técnico",
                Title = "Paso 3: Costo Total Proyecto: Punto de Equilibrio Corporativo",
                Description = "Es el costo técnico integral que añade sobre el Costo de Ejecución los Gastos Generales (GG % para la oficina central), la Utilidad Aditiva (UT % mínima esperada), el Valor Agregado sobre Equipos (VA %) y la contingencia de imprevistos.",
                Callout = "Precio de Respaldo: Representa el monto de equilibrio en contrataciones 'Cost-Plus Markup'. Cubre todos los costos fijos de tu empresa y asegura la rentabilidad mínima presupuestada.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "costo_diferencia",
                TargetElementName = "KpiDiferenciaFactores",
                Category = "KPI 3: Cuadratura Comercial",
                Title = "Paso 4: Diferencia con Proyecto: Sobreganancia o Déficit",
                Description = "Mide la diferencia entre la Venta Neta calculada mediante Factores de Catálogo (multiplicadores de presentación como 1,70 en tuberías o 1,50 en tableros) y el Costo Total del Proyecto. Si es positiva (+), tus factores generan una sobreganancia comercial; si es negativa (-), tus factores no alcanzan a pagar los costos fijos y la utilidad base.",
                Callout = "Semáforo de Utilidad: Si este número está en rojo o negativo, debes subir los factores de las familias principales en la pestaña 'Familias' antes de presentar la oferta.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "costo_margen",
                TargetElementName = "KpiMargenReal",
                Category = "KPI 4: Rentabilidad Neta",
                Title = "Paso 5: Margen Real: ¿Cuánto Dinero Líquido Gana la Empresa?",
                Description = "Muestra el porcentaje y monto en dinero que le queda limpio a la empresa sobre el valor neto de la oferta: ((Venta Neta - Costo de Ejecución) ÷ Venta Neta) × 100. Refleja la rentabilidad efectiva global del negocio.",
                Callout = "Rango Saludable en Obras Eléctricas: En licitaciones privadas o públicas en Chile, un margen real saludable oscila típicamente entre 12% y 22% según el riesgo y escala del proyecto.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "costo_venta_neta",
                TargetElementName = "KpiVentaNeta",
                Category = "KPIs 5 y 6: Venta & Mercado",
                Title = "Paso 6: Venta Neta y Venta Unitaria por Metro Cuadrado",
                Description = "La 'Venta Neta' es el monto contractual vinculante que se imprime en tu Carta Oferta y Estados de Pago (antes del IVA 19%). Justo al lado, la 'Venta Unitaria' (UF/m² o $/m²) divide el total por la superficie de la obra para comparar instantáneamente si tu precio está dentro de los ratios de mercado de la competencia.",
                Callout = "Validación Rápida de Mercado: Si el ratio de mercado para edificios de oficinas es 0,90 a 1,20 UF/m² y tu proyecto arroja 2,50 UF/m², revisa de inmediato si hay cantidades sobredimensionadas.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "costo_tabs",
                TargetElementName = "CostoTabsBar",
                Category = "Estructura del Desglose",
                Title = "Paso 7: Las 5 Dimensiones del Costo",
                Description = "El desglose se organiza en 5 pestañas especializadas: 1. Composición (sub-familias y cascada), 2. Márgenes y Cierre (políticas y palancas), 3. Familias (factores de catálogo comercial), 4. Mano de Obra y Viáticos (dotación y traslados), y 5. Gastos Operacionales (faena fija).",
                Callout = "Flujo Lógico: Un estimador profesional revisa primero la Composición física, calibra las Familias de compra, ajusta la Mano de Obra y Faena, y remata en Márgenes y Cierre.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "costo_subfamilias",
                TargetElementName = "SectionSubFamilias",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.Composicion); },
                Category = "Pestaña 1: Composición",
                Title = "Paso 8: Cuatro Sub-Familias del Costo Directo",
                Description = "Separa el costo de ejecución en 4 grupos técnicos: Materiales de cubicación (CUB), Mano de obra unitaria (CUB), Equipos y subcontratos (APU) y Complementarios/Ferretería global (GLO). Cada grupo indica su código de origen, monto total y porcentaje de incidencia.",
                Callout = "Trazabilidad CUB vs APU: El chip azul CUB proviene de las mediciones de planos; el chip verde APU viene de análisis de precio unitario; GLO representa insumos globales calculados por porcentaje.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "costo_cascada",
                TargetElementName = "CardCascadaPrecio",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.Composicion); },
                Category = "Pestaña 1: Composición",
                Title = "Paso 9: Cascada de Precio: Anatomía Paso a Paso del Precio Final",
                Description = "Muestra la ruta matemática exacta desde el Costo de Ejecución hasta la Venta Final con IVA. Cada renglón (Materiales, Mano de Obra, Gastos Operacionales, Gastos Generales, Utilidad, Descuentos e IVA 19%) detalla su importe y barra de participación porcentual.",
                Callout = "Explicación al Directorio: Usa esta cascada para explicar a gerencia o inversionistas exactamente cómo cada peso de costo se transforma en precio de venta al cliente.",
                Placement = TourPlacement.Left
            },
            new TourStep
            {
                Id = "costo_concentracion",
                TargetElementName = "CardConcentracionMateriales",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.Composicion); },
                Category = "Pestaña 1: Composición",
                Title = "Paso 10: Concentración de Materiales: Dónde se Gasta el Dinero",
                Description = "Identifica las 3 familias de materiales que representan el mayor volumen de compra del proyecto (por ejemplo: Cables de Fuerza, Tableros Eléctricos, Canalizaciones). Muestra el ranking del 1 al 3 con su monto y porcentaje acumulado.",
                Callout = "Poder de Negociación: Si la familia 'Cables' concentra el 45% del material, no pierdas tiempo regateando tornillos; cotiza cables por bobina completa directamente con los fabricantes para obtener 8% a 15% de descuento por volumen.",
                Placement = TourPlacement.Left
            },
            new TourStep
            {
                Id = "costo_palancas",
                TargetElementName = "SectionPalancas",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.Cierre); },
                Category = "Pestaña 2: Márgenes y Cierre",
                Title = "Paso 11: Palancas Comerciales: Gastos Generales y Utilidad",
                Description = "Aquí defines las palancas maestras de recargo porcentual: Gastos Generales corporativos (GG %), Utilidad deseada (UT %), Valor Agregado sobre equipos (VA %) y Ferretería menor (3%). Puedes modificar los porcentajes en tiempo real y ver cómo recalculan instantáneamente la oferta.",
                Callout = "Separación Saludable: No mezcles gastos de faena con gastos generales. Los gastos de faena van en Gastos Operacionales; los Gastos Generales (GG) son para la oficina matriz, finanzas y gerencia.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "costo_politica",
                TargetElementName = "CardPoliticaCierre",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.Cierre); },
                Category = "Pestaña 2: Márgenes y Cierre",
                Title = "Paso 12: Política de Cierre: ¿Cómo se Contrata la Obra?",
                Description = "Permite seleccionar el modelo comercial contractual en el desplegable: 'Cost-Plus Markup' (Costo técnico directo + margen), 'Suma Alzada / Venta Fija' (el cliente impone un precio techo o Target Price), 'Cost-Plus con Fee Fijo' o 'Ganancia Compartida (Gainsharing)'. Cada opción adapta los campos de entrada requeridos.",
                Callout = "Protección Target Price: Si el mandante te dice 'mi presupuesto máximo son $150.000.000', usa 'Target Price'. La app calculará hacia atrás si ese monto cubre tu costo y te advertirá si quedas con margen deficitario.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "costo_mo_instalacion",
                TargetElementName = "SectionMoInstalacion",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.Cierre); },
                Category = "Pestaña 2: Márgenes y Cierre",
                Title = "Paso 13: M.O. de Instalación: Rendimiento vs Plan de Faena",
                Description = "Configura el modelo para valorar la mano de obra del itemizado: activando 'M.O. por rendimiento', la tarifa D/H (Día-Hombre) se divide por el rendimiento de cada material; con el botón 'Derivar del plan MO' toma la tarifa real promedio de tus cuadrillas de faena, incluyendo o no leyes sociales.",
                Callout = "Calibración Automática: Al derivar la tarifa desde tu dotación de faena, eliminas la discrepancia habitual entre el costo teórico del catálogo y lo que realmente gastarás pagando sueldos a fin de mes.",
                Placement = TourPlacement.Left
            },
            new TourStep
            {
                Id = "costo_descuentos",
                TargetElementName = "SectionDescuentos",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.Cierre); },
                Category = "Pestaña 2: Márgenes y Cierre",
                Title = "Paso 14: Descuentos Comerciales y Estado de Palancas",
                Description = "Resume todos los recargos activos y te permite registrar descuentos comerciales especiales acordados en la mesa de negociación final con el cliente (por ejemplo, descuento por pronto pago o cierre por paquete). Refleja el impacto neto en el margen final.",
                Callout = "Regla de Negociación: Si otorgas un descuento comercial, verifica que el 'Margen Real' no caiga por debajo de tu línea roja de rentabilidad aprobada por la empresa.",
                Placement = TourPlacement.Left
            },
            new TourStep
            {
                Id = "costo_factores",
                TargetElementName = "CardFactoresPresentacion",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.Familias); },
                Category = "Pestaña 3: Familias de Catálogo",
                Title = "Paso 15: Factores de Presentación: Multiplicadores Comerciales",
                Description = "Replica la metodología tradicional de las grandes constructoras e instaladoras eléctricas (hoja COSTOS de Excel). Cada familia comercial tiene un factor base (ej. 1,70 para canalizaciones, 1,50 para tableros, 1,35 para cables) y un descuento negociado con el proveedor, calculando el 'Factor Efectivo' y el precio de venta resultante.",
                Callout = "Estrategia de Factores: En partidas que requieren mano de obra intensiva (como canalizaciones y conduit embutido), usa factores más altos (1,60 a 1,75) para absorber el costo oculto de montaje sin asustar al cliente en los materiales caros.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "costo_calibrar_fa",
                TargetElementName = "BarraCalibracionFa",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.Familias); },
                Category = "Pestaña 3: Familias de Catálogo",
                Title = "Paso 16: Calibración del Factor de Ajuste (FA) de Mano de Obra",
                Description = "El Factor de Ajuste (FA) sintoniza con precisión quirúrgica la mano de obra del itemizado contra el costo real de tu plan de faena: FA = (M.O. real del proyecto - M.O. cubierta) ÷ Σ(Material × %). Con el botón azul 'Calcular FA', la app iguala automáticamente ambos valores, mostrando la diferencia (Δ) en verde cuando queda en equilibrio perfecto.",
                Callout = "Delta Cero (Δ = 0): Cuando el delta de M.O. queda en verde ($0), significa que cada hora de maestro y ayudante en faena está 100% financiada y cobrada en los precios unitarios del presupuesto.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "costo_pareto_familias",
                TargetElementName = "CardParetoFamilias",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.Familias); },
                Category = "Pestaña 3: Familias de Catálogo",
                Title = "Paso 17: Pareto de Materiales y Reasignación por Familia",
                Description = "El panel derecho clasifica el peso porcentual de cada familia comercial sobre el total valorizado con barras de ratio apilado. Además, en la tabla de factores puedes hacer clic en el botón '+' de cualquier familia para abrir el catálogo, o arrastrar chips de familias sobre las filas para reasignar materiales.",
                Callout = "Optimización de Catálogo: Puedes crear familias a la medida con el botón '+ Agregar familia' o reestructurar el árbol completo con 'Gestionar familias' según las marcas de tu distribuidor (Schneider, Legrand, Covisa, etc.).",
                Placement = TourPlacement.Left
            },
            new TourStep
            {
                Id = "costo_mo_faena",
                TargetElementName = "CardMoDirecta",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.MoViaticos); },
                Category = "Pestaña 4: Mano de Obra",
                Title = "Paso 18: Dotación de Faena: Cuadrillas Directas y Roles de Gestión",
                Description = "Muestra la cuadrilla de terreno (Maestros Primeros, Segundos, Eléctricos M1/M2, Ayudantes) con su dotación pico, sueldo mensual de mercado y costo anual acumulado. A la derecha, la 'Mano de Obra Indirecta' incluye al Administrador de Obra, Jefe de Terreno, Prevencionista de Riesgos (PR) y Oficina Técnica, prorrateados según su porcentaje de dedicación (Fracción).",
                Callout = "Leyes Sociales Incluidas: Todos los sueldos en este panel computan leyes sociales (AFP, Fonasa/Isapre, Seguro Cesantía, Mutual de Seguridad), asegurando costos laborales reales sin sorpresas.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "costo_viaticos",
                TargetElementName = "CardMoViaticosResumen",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.MoViaticos); },
                Category = "Pestaña 4: Mano de Obra",
                Title = "Paso 19: Gastos de Traslado, Alojamiento y Per-Diem (GO 3.3)",
                Description = "Resume la partida de viáticos que financia a los trabajadores trasladados fuera de su ciudad base (pasajes aéreos o bus, arriendo de cabañas, colaciones y traslados diarios en faena). Al presionar 'Calcular viáticos', se abre la calculadora especializada interactiva.",
                Callout = "Alimentación Directa a Gastos Operacionales: El total calculado en viáticos viaja de forma automática a la categoría 3.3 de Gastos Operacionales, integrándose al costo del contrato sin digitar nada a mano.",
                Placement = TourPlacement.Left
            },
            new TourStep
            {
                Id = "costo_gastos_op",
                TargetElementName = "CardGoCategorias",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.GastosOperacionales); },
                Category = "Pestaña 5: Gastos Operacionales",
                Title = "Paso 20: Gastos Operacionales de Faena: Ítems Fijos 3.1 a 3.6",
                Description = "Estructura todos los costos indirectos de faena indispensables para operar: 3.1 Instalación de Faenas (contenedores, bodegas, energía provisoria), 3.2 Oficina Técnica e Informes, 3.3 Viáticos y Movilización, 3.4 Herramientas e Instrumentación de Prueba, 3.5 Elementos de Protección Personal (EPP) y 3.6 Permisos SEC y Certificación TE1. Puedes desplegar cada grupo, editar precios unitarios o añadir nuevos ítems.",
                Callout = "Costos Ocultos Evitados: Muchos contratistas quiebran por olvidar el costo de bodegas modulares, generadores auxiliares o certificaciones SEC. Esta planilla te garantiza que ningún gasto logístico quede desfinanciado.",
                Placement = TourPlacement.Right
            },
            new TourStep
            {
                Id = "costo_aplicar",
                TargetElementName = "BtnAplicarPresupuesto",
                OnBeforeShow = root => { GetCostoVm(root)?.Tabs.SelectTab(CostoTabKind.Composicion); },
                Category = "Cierre Definitivo",
                Title = "Paso 21: Aplicar al Presupuesto: Sincronización Final Vinculante",
                Description = "Una vez validadas todas tus sub-familias, ajustados los factores comerciales de presentación y cuadradas las palancas de cierre, presiona este botón azul 'Aplicar al presupuesto'. El sistema recalculará y transferirá los precios de venta a cada ítem del Itemizado, blindando tu oferta para la exportación final.",
                Callout = "Presupuesto Profesional Cerrado: Has completado la auditoría integral de costos más rigurosa del mercado. Tu presupuesto está equilibrado, rentable y listo para ser presentado al mandante con total confianza.",
                Placement = TourPlacement.Bottom
            }
        ]
    };

    /// <summary>
    /// Versions tour, id "versions_view", eight steps. Steps 6–8 call SwitchVersionsTab: index 0
    /// for the history grid and index 1 for the comparison tab and its toolbar. Steps 1–5 keep the
    /// current tab.
    /// </summary>
    public static readonly TourDefinition VersionsTour = new()
    {
        TourId = "versions_view",
        Title = "Guía Profesional: Control de Versiones & Comparador Diff",
        Steps =
        [
            new TourStep
            {
                // The first five targets are header, button and KPI elements that are reached
                // without changing tabs.
                Id = "versions_intro",
                TargetElementName = "VersionsHeader",
                Category = "Trazabilidad Contractual",
                Title = "Paso 1: Control de Versiones con Ejemplo Práctico",
                Description = "Ejemplo Real: Supongamos que entregaste tu presupuesto inicial 'Rev 0' por 28.084 UF para el Proyecto Cruz del Sur. El mandante envía la 'Adenda N°1' con cambios de trazado y nuevas partidas. Este módulo te permite congelar la Rev 0 y generar la 'Rev A' para auditar con exactitud el impacto económico de la adenda.",
                Callout = "Ejemplo de Obra: En vez de sobreescribir el presupuesto y perder el valor original, mantienes la Rev 0 como respaldo contractual y cuantificas cada peso de diferencia.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "versions_new",
                TargetElementName = "BtnNewVersion",
                Category = "Snapshots Internos",
                Title = "Paso 2: Crear Snapshot Interno (Ej: Congelar Hito Preliminar)",
                Description = "Presiona 'Nueva versión (Ctrl+N)' para guardar una foto instantánea sin salir del archivo .qce. Ejemplo: Tras cerrar las cubicaciones de alimentadores, guardas 'Rev 0 - Entrega Mandante'. Se almacenan partidas, APUs, cuadrillas de mano de obra y factores comerciales.",
                Callout = "Ejemplo de Uso: Crea snapshots por cada hito clave: 'Rev 0 - Licitación Base', 'Rev 0.1 - Revisión Jefatura', 'Rev A - Adenda N°1'.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "versions_save_as",
                TargetElementName = "BtnSaveAsNewVersion",
                Category = "Entregas Oficiales",
                Title = "Paso 3: Guardar como Nueva Versión (Ej: Pasar a Rev B .qce)",
                Description = "Para entregas formales: al pulsar 'Guardar como nueva versión…', el sistema detecta 'PEL042A2026-RevA.qce', congela la Rev A con candado (🔒) y crea automáticamente el archivo 'PEL042A2026-RevB.qce' en estado 'En elaboración'.",
                Callout = "Trazabilidad Total: Ambos archivos quedan independientes en tu disco para auditoría externa o entrega al mandante.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "versions_compare_ext",
                TargetElementName = "BtnCompareExternal",
                Category = "Comparaciones Externas",
                Title = "Paso 4: Comparar Archivos .qce o Excel (Ej: Adenda N°1)",
                Description = "Ejemplo: El mandante te envía un archivo 'Aclaraciones_Arquitectura.xlsx' con 40 partidas modificadas. Pulsa 'Comparar con Excel' (o 'Comparar .qce') para que Qubi Cost cruce los códigos de ítem y resalte en segundos qué aumentó, qué disminuyó y qué es nuevo.",
                Callout = "Ahorro de Horas: Evita contrastar celdas a mano en Excel; el sistema detecta diferencias de metrado y precio de forma automática.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "versions_kpis",
                TargetElementName = "VersionsKpiBar",
                Category = "Panel de Control KPI",
                Title = "Paso 5: Tira KPI y Variación Neta (Ej: +76,017 UF)",
                Description = "Ejemplo con la Adenda N°1: La tira KPI muestra al instante: 1) 'Variación Neta: +76,017 UF (+0,27%)', 2) 'Semáforo: 1 nueva (verde), 1 modificada (ámbar), 1 eliminada (rojo)', y 3) 'Versión Activa: Rev A'.",
                Callout = "Lectura Inmediata: Un delta positivo indica adicionales que debes cobrar al cliente; un delta negativo refleja partidas deductivas o suprimidas.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "versions_grid",
                TargetElementName = "VersionsDataGrid",
                OnBeforeShow = root => { SwitchVersionsTab(root, 0); },
                Category = "Gestión del Historial",
                Title = "Paso 6: Historial por Fila (Ej: Bloquear 🔒 o Restaurar)",
                Description = "Cada fila lista una revisión (Rev 0: 28.084 UF · Rev A: 28.160 UF · Δ +76 UF). Si el cliente rechaza la adenda y exige volver a las bases iniciales, seleccionas Rev 0 y pulsas 'Restaurar versión': el presupuesto vuelve al estado exacto original.",
                Callout = "Candado 🔒: Marca como 'Emitida' la versión entregada para bloquearla y evitar modificaciones accidentales de tu equipo.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "versions_tab_comp",
                TargetElementName = "TabItemComparison",
                OnBeforeShow = root => { SwitchVersionsTab(root, 1); },
                Category = "Comparador Diff",
                Title = "Paso 7: Comparador Diff Detallado (Ej: CAG 110mm y Malla Tierra)",
                Description = "En esta pestaña verás el semáforo partida por partida: Ítem 1.4 (Ducto CAG 110mm) subió de 110 a 150 ml (+40 UF); Ítem 3.5 (Malla Tierra) aparece en verde (+48,5 UF); y la partida suprimida de cajas aparece en rojo (-12,5 UF).",
                Callout = "Semáforo Visual: Verde = partidas agregadas; Azul = partidas modificadas en cubicación o PU; Rojo = partidas suprimidas.",
                Placement = TourPlacement.Bottom
            },
            new TourStep
            {
                Id = "versions_actions",
                TargetElementName = "ComparisonToolbar",
                OnBeforeShow = root => { SwitchVersionsTab(root, 1); },
                Category = "Cierre y Exportación",
                Title = "Paso 8: Exportar Respaldo y Orden de Cambio (Ej: Cobro Adicional)",
                Description = "Paso final: Pulsa 'PDF' o 'Excel' para generar el informe oficial con membrete y tabla comparativa. O pulsa 'Orden de cambio' para convertir automáticamente las 76 UF de diferencia en un adicional formal de obra listo para cobrar.",
                Callout = "Cierre Contractual: El informe PDF es el respaldo técnico oficial que adjuntas a tu carta de oferta para justificar la adenda ante el mandante.",
                Placement = TourPlacement.Bottom
            }
        ]
    };

    /// <summary>
    /// Selects the tab at tabIndex in the TabControl named "MainTabControl". It first searches
    /// below root, then below the nearest VersionsView ancestor of root. A missing control or an
    /// index outside 0..Items.Count-1 leaves the selection unchanged and raises no error.
    /// </summary>
    private static void SwitchVersionsTab(FrameworkElement root, int tabIndex)
    {
        // Returns at once for a null root, before any tree lookup is attempted.
        if (root == null) return;
        // The `as TabControl` cast yields null both when no element has that name and when the
        // named element is some other type.
        var tabControl = TourEngine.FindVisualChildByName(root, "MainTabControl") as TabControl;
        // When root is inside the versions view rather than above it, the control is not among
        // root's descendants, so the search moves up to the ancestor.
        if (tabControl == null)
        {
            // Finds the enclosing VersionsView by walking up from root.
            var versionsView = TourEngine.FindVisualParent<VersionsView>(root);
            // Searches below that view only when one was found. Otherwise tabControl stays null
            // and the range check below skips the change.
            if (versionsView != null)
                tabControl = TourEngine.FindVisualChildByName(versionsView, "MainTabControl") as TabControl;
        }

        // With two tabs, index 0 and 1 are accepted and index 2 or -1 is ignored.
        if (tabControl != null && tabIndex >= 0 && tabIndex < tabControl.Items.Count)
        {
            // Changes the selected tab by index, in the order of the control's Items.
            tabControl.SelectedIndex = tabIndex;
            // UpdateLayout makes WPF measure and arrange the newly selected tab's content at once
            // rather than on a later layout pass, so elements on that tab have a size and position
            // straight after this call.
            tabControl.UpdateLayout();
        }
    }

    /// <summary>
    /// Finds the cost view model by three lookups in order: root's own DataContext, then root as a
    /// CostoView, then the first CostoView below root in the visual tree. Returns null when none
    /// matches. The tab hooks use `?.` on the result for that case.
    /// </summary>
    private static CostoViewModel? GetCostoVm(FrameworkElement root)
    {
        // A null root yields null instead of throwing on the DataContext access below.
        if (root == null) return null;

        // The common case: the tour root is the cost view or an element that inherits its
        // DataContext.
        if (root.DataContext is CostoViewModel vm)
            return vm;

        // Covers a root that is itself a CostoView whose DataContext holds the view model.
        if (root is CostoView cv && cv.DataContext is CostoViewModel vmInner)
            return vmInner;

        // Last resort: searches the descendants for a CostoView, for when the root is a container
        // holding the view.
        var costoView = TourEngine.FindVisualChild<CostoView>(root);
        // A view with no DataContext, or with another type, gives null through the `as` cast
        // rather than an exception.
        return costoView?.DataContext as CostoViewModel;
    }

    /// <summary>
    /// Resolves the dashboard key-figure card at position index, falling back step by step to less
    /// precise elements. The order is the generated item container, then the index-th styled Border
    /// inside the ItemsControl, then the ItemsControl itself. When the ItemsControl is absent, the
    /// whole section is returned.
    /// </summary>
    private static FrameworkElement? GetKeyFigureCard(FrameworkElement root, int index)
    {
        // The negated type pattern covers both a missing element and an element of another type
        // under that name. Either way the section named DashboardKeyFiguresSection is returned,
        // which may itself be null.
        if (TourEngine.FindVisualChildByName(root, "KeyFiguresItemsControl") is not ItemsControl ic)
            return TourEngine.FindVisualChildByName(root, "DashboardKeyFiguresSection");

        // Uses the item container when it has been generated and is visible. ContainerFromIndex
        // gives null for containers that do not exist yet.
        if (ic.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement fe && fe.IsVisible)
            return fe;

        var borders = new System.Collections.Generic.List<Border>();
        // Fills the list in visual child order, so borders[0] is the first styled Border met in a
        // depth-first walk.
        FindBorders(ic, borders);
        // The range check rejects negative indexes and indexes past the list. With five styled
        // borders, index 4 returns the fifth and index 5 falls through.
        if (index >= 0 && index < borders.Count)
            return borders[index];

        // Highlights the whole ItemsControl when no single card can be found.
        return ic;
    }

    /// <summary>
    /// Collects, depth first and in child order, every Border whose Style is not null. When such a
    /// Border is found, it is added and its children are not searched, so styled borders nested
    /// inside a matched one are never collected. Borders without a Style are searched through like
    /// any other element.
    /// </summary>
    private static void FindBorders(DependencyObject parent, System.Collections.Generic.List<Border> results)
    {
        // VisualTreeHelper counts visual children only, so content that has not been templated or
        // loaded yet contributes nothing.
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        // Walks the children in index order, which fixes the order of the results list.
        for (int i = 0; i < count; i++)
        {
            // Each child may be any DependencyObject in the visual tree, not only a
            // FrameworkElement.
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            // The Style check keeps only borders that have an explicit or implicit style. Plain
            // layout borders are passed over and their insides are searched instead.
            if (child is Border b && b.Style != null)
                results.Add(b);
            else
                FindBorders(child, results);
        }
    }

    /// <summary>
    /// Returns the DataContext of type T of the first FrameworkElement found in a depth-first,
    /// pre-order walk starting at parent itself, or null. Because DataContext is inherited in WPF,
    /// a parent that already carries a T returns immediately without visiting its children.
    /// </summary>
    private static T? FindVisualVm<T>(DependencyObject? parent) where T : class
    {
        // Stops the recursion on a null start and makes the helper accept a null root from its
        // callers.
        if (parent == null) return null;

        // Non-FrameworkElement nodes have no DataContext, so they never match, but their children
        // are still searched below.
        if (parent is FrameworkElement fe && fe.DataContext is T vm)
            return vm;

        // Child count of the visual tree, so only elements that are already built can be reached.
        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        // Children are visited in index order, so when two subtrees carry a T, the one with the
        // lower child index wins.
        for (int i = 0; i < childrenCount; i++)
        {
            // Recursion depth equals the depth of the visual tree below parent.
            var result = FindVisualVm<T>(VisualTreeHelper.GetChild(parent, i));
            // The first non-null result ends the search, leaving later siblings unvisited.
            if (result != null) return result;
        }
        // No element in this subtree had a DataContext of type T.
        return null;
    }
}
