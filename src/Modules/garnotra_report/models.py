from odoo import fields, models


class GarnotraReportDesign(models.Model):
    """A report laid out in the designer. The designer reads name, model and design
    (and write_date, kept by Odoo) and lists the company templates by is_template."""
    _name = 'garnotra.report.design'
    _description = 'GarnoTra Report Design'

    name = fields.Char(required=True)
    model = fields.Char(required=True, help='Technical name of the model the report prints, e.g. account.move')
    design = fields.Text(help='The design as the designer saves it (JSON)')
    is_template = fields.Boolean(string='Company Template')


class GarnotraReportPatch(models.Model):
    """The designer's operations on one QWeb template of a standard report."""
    _name = 'garnotra.report.patch'
    _description = 'GarnoTra Standard Report Patch'
    _rec_name = 'key'

    key = fields.Char(string='Template Key', required=True, index=True)
    operations = fields.Text(help='The operations applied to the template (JSON)')
