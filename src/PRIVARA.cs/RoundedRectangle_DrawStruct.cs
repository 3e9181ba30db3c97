using System.Windows.Forms;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PRIVARA
{
    /// <summary>
    /// Off-screen bitmap with a Graphics bound to it. Bitmap requires a positive width and height.
    /// </summary>
    public class DrawStruct 
    {
        public Bitmap bBack; //битмап под рисуночек
        public Graphics gBack; //рисовальщик
        public DrawStruct(int width, int height)
        {
            bBack = new Bitmap(width, height);
            gBack = Graphics.FromImage(bBack);
        }
        public void SetAntialiasing(SmoothingMode mode)
        {
            if (gBack != null) gBack.SmoothingMode = mode;
        }
    }

    //вспомогательный класс закругленного прямоугольника
    public class RoundedRectangle
    {
        private GraphicsPath path;
        private float radius;
        private RectangleF border_rectangle;

        /// <summary>
        /// Тоже самое, что и конструктор (width, height, radius), но с углом закругления Min(width, height) / 4.0
        /// </summary>
        /// <param name="width">Ширина закругленного прямоугольника</param>
        /// <param name="height">Высота закругленного прямоугольника</param>
        public RoundedRectangle(int width, int height)
        {
            // Example: 80 by 40 gives radius 10. A quarter of the shorter side is always below
            // half of it, so this constructor never reaches the ellipse case in AssignPath.
            border_rectangle = new RectangleF(0.0f, 0.0f, (float)width, (float)height);
            radius = Math.Min(width, height) / 4.0f;
            AssignPath();
        }

        /// <summary>
        /// Создание закругленного прямоугольника с параметрами: ширина, высота и угол закругления
        /// </summary>
        /// <param name="width">Ширина закругленного прямоугольника</param>
        /// <param name="height">Высота закругленного прямоугольника</param>
        /// <param name="radius">Угол закругления</param>
        public RoundedRectangle(int width, int height, float radius)
        {
            border_rectangle = new RectangleF(0, 0, width, height);
            this.radius = radius;
            AssignPath();
        }

        /// <summary>
        /// Возвращает прямоугольник, находящийся внутри закругленного прямоугольника (паддинги от радиуса)
        /// </summary>
        /// <param name="x">Координта Х левого нижнего угла закругл. прямоуг.</param>
        /// <param name="y">Координта У левого нижнего угла закругл. прямоуг.</param>
        /// <returns>Прямоугольник</returns>
        public Rectangle GetBRect(int x, int y)
        {
            // radius is truncated to int first. For 80 by 40 the result is (x + 2, y + 5, 75, 30).
            return GetBRect(x, y, (int)(radius));
        }


        /// <summary>
        /// Возвращает прямоугольник, находящийся внутри закругленного прямоугольника (паддинги от radius)
        /// </summary>
        /// <param name="x">Координта Х левого нижнего угла закругл. прямоуг.</param>
        /// <param name="y">Координта У левого нижнего угла закругл. прямоуг.</param>
        /// <param name="radius">Радиус закругления</param>
        /// <returns>Результат</returns>
        public Rectangle GetBRect(int x, int y, int radius)
        {
            // Padding is radius/4 on the left, radius/2 at the top and radius - radius/2 at the
            // bottom, with each step truncated by integer division.
            return new Rectangle(x + radius / 4, y + radius / 2, (int)border_rectangle.Width - radius / 2, (int)border_rectangle.Height - radius);
        }

        /// <summary>
        /// Получить параметры закругленного прямоугольника (ширину, высоту)
        /// </summary>
        /// <returns></returns>
        public RectangleF GetBRect()
        {
            return border_rectangle;
        }

        public int GetRadius() { return (int)radius; }

        /// <summary>
        /// The path is built at the origin and never moved. A zero or negative radius gives a plain
        /// rectangle, and a radius of at least half the shorter side gives an ellipse, because the
        /// corner arcs would overlap.
        /// </summary>
        private void AssignPath()
        {
            path = new GraphicsPath();
            if (radius <= 0.0f)
            {
                path.AddRectangle(border_rectangle);
                path.CloseFigure();
                return;
            }
            if (radius >= Math.Min(border_rectangle.Width, border_rectangle.Height) / 2.0)
            {
                path.AddEllipse(border_rectangle);
                path.CloseFigure();
                return;
            }
            // Arcs go clockwise from the top-left corner, reusing one arc rectangle. GraphicsPath
            // links consecutive arcs with straight edges, and CloseFigure adds the last edge.
            float diameter = 2 * radius; // диаметр
            SizeF sizeF = new SizeF(diameter, diameter);
            RectangleF arcRect = new RectangleF(new PointF(0, 0), sizeF);
            //слева вверх
            path.AddArc(arcRect, 180, 90);
            //справа вверх
            arcRect.X = border_rectangle.Right - diameter;
            path.AddArc(arcRect, 270, 90);
            //справа вниз
            arcRect.Y = border_rectangle.Bottom - diameter;
            path.AddArc(arcRect, 0, 90);
            //слева вниз
            arcRect.X = border_rectangle.Left;
            path.AddArc(arcRect, 90, 90);
            path.CloseFigure();
        }
        /// <summary>
        /// Обводка закругленного прямоугольника данным пером
        /// </summary>
        /// <param name="g">Рисовальщик</param>
        /// <param name="x">Координата X для рисования</param>
        /// <param name="y">Координата Y для рисования</param>
        /// <param name="pen">Перо</param>
        public void Draw(Graphics g, int x, int y, Pen pen)
        {
            Matrix translateMatrix = new Matrix();
            translateMatrix.Translate(x, y);
            // The clone keeps the stored path at the origin, so the same shape can be drawn at any
            // position.
            GraphicsPath p = (GraphicsPath)path.Clone();
            p.Transform(translateMatrix);
            g.DrawPath(pen, p);
        }
        /// <summary>
        /// Заливка закругленного прямоугольника кистью
        /// </summary>
        /// <param name="g">Рисовальщик</param>
        /// <param name="brush">Кисть (цвет)</param>
        /// <param name="x">Координата X для рисования</param>
        /// <param name="y">Координата Y для рисования</param>
        public void Fill(Graphics g, int x, int y, Brush brush)
        {
            Matrix translateMatrix = new Matrix();
            translateMatrix.Translate(x, y);
            GraphicsPath p = (GraphicsPath)path.Clone();
            p.Transform(translateMatrix);
            g.FillPath(brush, p);
        }
    }
}
