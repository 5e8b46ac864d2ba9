using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;

namespace Calvarex.UI
{
    /// <summary>
    /// DataContextSpy provides a means for determining data object, even if the data object
    /// has been inherited through a List and CollectionView.
    /// </summary>
    /// <example>
    /// Create the DataContextSpy as a resource in the window that has access to the data context.
    /// Then,  Binding to the DataContext on the DataContextSpy in the controls it scoped to that window.
    /// </example>
    /// <code language="xml">
    /// <Windows.Resources>
    ///     <calvarex_ui:DataContextSpy x:Key="DataContextSpy" DataContext="{Binding}" />
    /// </Window.Resources>
    /// 
    /// <Grid>
    ///     <!-- tree view selected item is bound to the data context spy resource's data context -->
    ///     <TreeView ItemsSource="{Binding SomeItem}" SelectedItem="{Binding DataItem, Source={StaticResource DataContextSpy}}" /> 
    ///     
    ///     <Rectangle Fill="{Binding DataContext.RectFill, Source={StaticResource DataContextSpy}}"/> 
    /// </Grid>
    /// </code>
    public class DataContextSpy : Freezable
    {
        /// <summary>
        /// An empty binding takes the inherited data context as its source, which is what lets a
        /// resource see the window's data.
        /// </summary>
        public DataContextSpy()
        {
            BindingOperations.SetBinding(this, DataContextProperty, new Binding());
            this.IsSynchronizedWithCurrentItem = true;
        }

        /// <summary>
        /// If true, the data context will be synchronized with its current item
        /// view if it is part of a list or a collection view.  Otherwise the original object
        /// is provided.
        /// </summary>
        public bool IsSynchronizedWithCurrentItem { get; set; }

        public object DataContext
        {
            get { return GetValue(DataContextProperty); }
            set { SetValue(DataContextProperty, value); }
        }

        /// <summary>
        /// Reuses FrameworkElement's DataContext property so it inherits like the real one, with a
        /// coerce callback to swap in the current item.
        /// </summary>
        public static readonly DependencyProperty DataContextProperty =
            FrameworkElement.DataContextProperty.AddOwner(typeof(DataContextSpy),
                                                          new PropertyMetadata(null, null, OnCoerceDataContext));

        /// <summary>
        /// When synchronizing, a value with a default collection view is replaced by that view's
        /// current item; otherwise the value passes through unchanged.
        /// </summary>
        private static object OnCoerceDataContext(DependencyObject depObj, object value)
        {
            DataContextSpy contextSpy = depObj as DataContextSpy;

            if (contextSpy == null)
                return value;

            if( contextSpy.IsSynchronizedWithCurrentItem )
            {
                var cvs = CollectionViewSource.GetDefaultView(value);
                if( cvs != null ) // is in a collection view
                {
                    return cvs.CurrentItem;
                }
            }
            
            // otherwise just return original object
            return value;
        }

        /// <summary>
        /// Freezable requires this override; cloning or freezing a spy throws.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            throw new NotImplementedException();
        }
    }
}
