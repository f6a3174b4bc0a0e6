# Stand-in for SketchUp's Ruby API: only what the Pelvatra Connect plugin calls, kept in memory.
# SketchUp is a modelling program that cannot be had here; this does not rebuild it.
module Geom
  class Point3d
    attr_reader :x, :y, :z
    def initialize(x = 0, y = 0, z = 0)
      @x, @y, @z = x.to_f, y.to_f, z.to_f
    end

    def to_a
      [@x, @y, @z]
    end
  end

  # Sixteen numbers by columns: the x, y and z axes, then the origin.
  class Transformation
    def initialize(a = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1])
      @a = a.map(&:to_f)
    end

    def to_a
      @a.dup
    end

    def *(o)
      a = @a
      return Transformation.new(Array.new(16) { |i| c, r = i.divmod(4); (0..3).sum { |k| a[k * 4 + r] * o.to_a[c * 4 + k] } }) if o.is_a?(Transformation)
      x, y, z = o.to_a
      Point3d.new(a[0] * x + a[4] * y + a[8] * z + a[12], a[1] * x + a[5] * y + a[9] * z + a[13], a[2] * x + a[6] * y + a[10] * z + a[14])
    end
  end

  class PolygonMesh
    attr_reader :polygons
    def initialize
      @points = []
      @polygons = []
    end

    def add_point(p)
      (@points << p).size
    end

    def add_polygon(*i)
      (@polygons << i).size
    end

    def point_at(i)
      @points[i - 1]
    end
  end
end

module Sketchup
  Color = Struct.new(:red, :green, :blue)
  Layer = Struct.new(:name)

  class Texture
    attr_reader :filename, :width, :height
    def initialize(file)
      @filename = file
    end

    def size=(wh)
      @width, @height = wh
    end
  end

  class Material
    attr_reader :name, :texture
    attr_accessor :color, :alpha
    def initialize(name)
      @name = name
      @alpha = 1.0
    end

    def texture=(file)
      @texture = Texture.new(file)
    end
  end

  class Materials
    def initialize
      @all = {}
    end

    def [](name)
      @all[name]
    end

    def add(name)
      @all[name] = Material.new(name)
    end
  end

  class Layers
    def initialize
      @all = {}
    end

    def add(name)
      @all[name] ||= Layer.new(name)
    end
  end

  class Entity
    attr_accessor :name, :layer, :material, :parent
    def valid?
      !@erased
    end

    def erase!
      @parent.list.delete(self)
      @erased = true
    end
  end

  class Face < Entity
    def initialize(points)
      @points = points
    end

    def mesh(_flags = 0)
      m = Geom::PolygonMesh.new
      i = @points.map { |p| m.add_point(p) }
      (1...i.size - 1).each { |k| m.add_polygon(i[0], i[k], i[k + 1]) }
      m
    end
  end

  class Entities
    include Enumerable
    attr_reader :list
    def initialize
      @list = []
    end

    def each(&b)
      @list.each(&b)
    end

    def add_group
      keep(Group.new)
    end

    def add_instance(definition, transformation)
      keep(ComponentInstance.new(definition, transformation))
    end

    def add_faces_from_mesh(mesh, _smooth = 0, material = nil)
      mesh.polygons.each { |p| keep(Face.new(p.map { |i| mesh.point_at(i.abs) })).material = material }
      mesh.polygons.size
    end

    private

    def keep(e)
      e.parent = self
      e.layer = Layer.new('Layer0')
      (@list << e).last
    end
  end

  class Group < Entity
    attr_reader :entities
    def initialize
      @entities = Entities.new
      @name = ''
    end

    def transformation
      Geom::Transformation.new
    end
  end

  class ComponentDefinition < Entity
    attr_reader :entities
    def initialize(name)
      @name = name
      @entities = Entities.new
    end
  end

  class ComponentInstance < Entity
    attr_reader :definition, :transformation
    def initialize(definition, transformation)
      @definition = definition
      @transformation = transformation
      @name = ''
    end
  end

  class DefinitionList
    def add(name)
      ComponentDefinition.new(name)
    end
  end

  class Model
    attr_reader :entities, :materials, :layers, :definitions, :title
    def initialize
      @entities = Entities.new
      @materials = Materials.new
      @layers = Layers.new
      @definitions = DefinitionList.new
      @title = 'Untitled'
    end

    def start_operation(_name, _fast = false)
      true
    end

    def commit_operation
      true
    end
  end

  def self.active_model
    @model ||= Model.new
  end
end

# The toolbar's buttons and the timers are kept, for the example to press and to run as
# SketchUp's clock would.
module UI
  class Command
    attr_accessor :small_icon, :large_icon, :tooltip
    attr_reader :menu_text, :proc
    def initialize(text, &b)
      @menu_text = text
      @proc = b
    end
  end

  class Toolbar
    @all = []
    class << self
      attr_reader :all
    end
    attr_reader :name, :items
    def initialize(name)
      @name = name
      @items = []
      Toolbar.all << self
    end

    def add_item(c)
      @items << c
    end

    def show; end
  end

  @timers = []
  class << self
    attr_reader :timers
  end

  def self.start_timer(_seconds, _repeat = false, &b)
    (@timers << b).size
  end
end
